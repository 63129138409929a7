/*
 * Stripe payment status strings with the same two values as PurchaseStatuses; All holds both.
 */
namespace lanrovel.shared.ClientServer.StripeMgr
{
  public static class StripePaymentStatuses
  {
    public const string Paid = "paid";
    public const string Executed = "executed";

    public static readonly string[] All = new string[] { Paid, Executed };
  }
}
