#nullable enable

namespace TormeTec.Core;

/// <summary>A failure of the plan service, with its HTTP status (0 where there is none) and the reason.</summary>
public sealed partial class PlanFailure : Exception
{
    public int Status { get; }
    public string Why { get; }

    /// <summary>
    /// Message reads "plan service: 401 signed out", or only the status when there is no reason.
    /// </summary>
    public PlanFailure(int status, string? why) : base(why is null ? $"plan service: {status}" : $"plan service: {status} {why}")
    {
        Status = status;
        Why = why;
    }

    /// <summary>
    /// Each read makes a new instance, so a throw never shares one exception object with another.
    /// </summary>
    public static PlanFailure SignedOut => new(401, "signed out");
    public static PlanFailure NoLink => new(0, "no link");
    public static PlanFailure CheckoutFailed => new(0, "checkout failed");
}
