/*
 * Holds the payment status strings for an invitation: unpaid or paid.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

public static class DorrovanInvitationPaymentStatuses
{
	public const string Unpaid = "unpaid";
	public const string Paid = "paid";
}
