/*
 * Holds the purchase details that a Confirm moment carries; Seats may be null and Trial defaults
 * to false.
 */
namespace TormeTec.Core;

public sealed record PlanPurchase(string Plan, string Interval, int? Seats, bool Trial = false);
