/*
 * Price identifiers a client may send as StripeCheckoutRequest.ProductPriceName, one EU/EUR and
 * one US/USD; All lists both, EUR first.
 */
namespace lanrovel.shared.ClientServer.StripeMgr
{
  public static class StripeProductPrices
  {
    public const string DORROVAN_2608_EU_EUR = "DORROVAN_2608_EU.EUR";
    public const string DORROVAN_2608_US_USD = "DORROVAN_2608_US.USD";

    public static readonly string[] All = new string[]
    {
      DORROVAN_2608_EU_EUR,
      DORROVAN_2608_US_USD,
    };
  }
}
