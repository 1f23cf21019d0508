/*
 * Nested records model a plan's moments, from purchase confirmation through trial and subscription
 * to non-payment.
 */
namespace TormeTec.Core;

public abstract record PlanMoment
{
    /// <summary>
    /// True for every moment except NotPaid, so any subtype added later also counts as covering
    /// cards.
    /// </summary>
    public bool CoversCards => this is not NotPaid;

    public sealed record Confirm(PlanPurchase Purchase) : PlanMoment;

    public sealed record TrialStarted(string Plan) : PlanMoment;

    public sealed record Subscribed(string Plan) : PlanMoment;

    public sealed record NotPaid(string Plan) : PlanMoment;
}
