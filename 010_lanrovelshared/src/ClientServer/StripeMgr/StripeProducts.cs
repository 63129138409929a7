/*
 * Stripe product names sent as StripeCheckoutRequest.ProductName; All holds the one-year product.
 */
namespace lanrovel.shared.ClientServer.StripeMgr
{
  public static class StripeProducts
  {
    public const string DORROVAN1Year = "DORROVAN-1Year";

    public static readonly string[] All = new string[]
    {
      DORROVAN1Year,
    };
  }
}
