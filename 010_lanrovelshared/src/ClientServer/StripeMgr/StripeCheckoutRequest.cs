using Newtonsoft.Json;
using System.Linq;

namespace lanrovel.shared.ClientServer.StripeMgr
{
  /// <summary>
  /// Request: client → Web-Purchaser service (port 8080)
  /// Creates a Stripe Checkout Session for the requesting user.
  /// </summary>
  public class StripeCheckoutRequest
  {
    /// <summary>Stripe product name, e.g. "DORROVAN-1Year". Resolved to terms.md server-side.</summary>
    [JsonProperty("product_name", Order = 1)]
    public string ProductName { get; set; } = "";

    /// <summary>
    /// Client's price identifier: a specific StripeProductPrices value
    /// (e.g. "DORROVAN_2608_EU.EUR") or empty. Empty means the purchaser derives the
    /// price from the currency observed behind the forwarded client_ip (EUR or
    /// USD) and defaults to EUR when the IP country is neither. A non-empty value
    /// pins that exact price and is honored verbatim.
    /// </summary>
    [JsonProperty("product_price_name", Order = 2)]
    public string ProductPriceName { get; set; } = "";

    /// <summary>Frontend base URL. Success and cancel URLs derived from it.</summary>
    [JsonProperty("frontend_url", Order = 3)]
    public string FrontendUrl { get; set; } = "";

    /// <summary>
    /// No description of this flag is given here. Default false.
    /// </summary>
    [JsonProperty("autoforward_purchases", Order = 4)]
    public bool AutoforwardPurchases { get; set; }

    /// <summary>
    /// Caller-generated random string (8-64 chars). The purchaser bcrypt-hashes
    /// it and stamps the hash into the session metadata so only the holder of
    /// the original string can query the result.
    /// </summary>
    [JsonProperty("session_secret", Order = 5)]
    public string SessionSecret { get; set; } = "";

    /// <summary>
    /// BCP-47 locale code for the client app (e.g. "en", "fr"). Placed in
    /// metadata only; reserved for future Stripe Checkout locale support.
    /// </summary>
    [JsonProperty("locale", Order = 6)]
    public string Locale { get; set; } = "en";
  }

  /// <summary>
  /// Response: Web-Purchaser service → client
  /// Returned when a Checkout Session is successfully created.
  /// </summary>
  public class StripeCheckoutResponse
  {
    /// <summary>Stripe Checkout Session ID (cs_test_... / cs_live_...).</summary>
    [JsonProperty("session_id", Order = 1)]
    public string SessionId { get; set; } = "";

    /// <summary>Full redirect URL for the Stripe Checkout page.</summary>
    [JsonProperty("checkout_url", Order = 2)]
    public string CheckoutUrl { get; set; } = "";
  }
}
