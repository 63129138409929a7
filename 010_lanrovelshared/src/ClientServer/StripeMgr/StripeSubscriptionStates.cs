/*
 * Holds the five subscription state strings: none, active, cancel scheduled, past due and ended.
 */
namespace lanrovel.shared.ClientServer.StripeMgr;

public static class StripeSubscriptionStates
{
	public const string None = "none";
	public const string Active = "active";
	public const string CancelScheduled = "cancel_scheduled";
	public const string PastDue = "past_due";
	public const string Ended = "ended";
}
