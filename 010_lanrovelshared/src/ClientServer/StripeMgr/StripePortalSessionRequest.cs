using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.StripeMgr
{
  /// <summary>
  /// Request: client → Web-Purchaser service (port 8080)
  /// Identifies the user via x_user_uid / x_auth_token headers.
  /// </summary>
  public class StripePortalSessionRequest
  {
    /// <summary>
    /// The base URL the portal returns to.
    /// </summary>
    [JsonProperty("frontend_url", Order = 1)]
    public string FrontendUrl { get; set; } = "";

    /// <summary>
    /// Optional deep-link target inside the portal ("payment_method_update",
    /// "subscription_cancel", "subscription_update", etc. — see Stripe docs).
    /// When empty, the portal opens at its main screen. Needed for the
    /// past_due recovery flow: update the card via a portal session pinned
    /// to "payment_method_update", then pay via
    /// StripeRepaySubscriptionRequest.
    /// </summary>
    [JsonProperty("flow", Order = 2)]
    public string Flow { get; set; } = "";
  }

  /// <summary>
  /// Response: Web-Purchaser service → client
  /// Returned when a Stripe Customer Portal session is successfully created.
  /// </summary>
  public class StripePortalSessionResponse
  {
    /// <summary>Redirect URL for the Stripe Customer Portal.</summary>
    [JsonProperty("portal_url", Order = 1)]
    public string PortalUrl { get; set; } = "";
  }
}
