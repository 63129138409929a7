/*
 * Purchase status strings "paid" and "executed"; All holds both, in declaration order.
 */
namespace lanrovel.shared.ClientServer.StripeMgr
{
  public static class PurchaseStatuses
  {
    public const string Paid = "paid";
    public const string Executed = "executed";

    public static readonly string[] All = new string[] { Paid, Executed };
  }
}
