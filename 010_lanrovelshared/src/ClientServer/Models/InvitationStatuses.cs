/*
 * The four invitation status strings; All lists them in pending, accepted, declined, cancelled
 * order.
 */
namespace lanrovel.shared.ClientServer.Models;

public static class InvitationStatuses
{
    public const string Pending = "pending";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    public const string Cancelled = "cancelled";

    public static readonly string[] All = { Pending, Accepted, Declined, Cancelled };
}
