namespace TormeTec.Core;

/// <summary>
/// What a checkout attempt resolved to.
/// </summary>
public enum CheckoutOutcome
{
    /// <summary>
    /// Values follow declaration order, so reordering members renumbers them.
    /// </summary>
    Paid,
    Closed,
    Failed,
}
