using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
  /// <summary>
  /// Envelope for GET /user/attributes response.
  /// </summary>
  public class UserDataAttributes
  {
    /// <summary>
    /// Null when the user has no such attribute.
    /// </summary>
    [JsonProperty("dorrovan_subscription", Order = 1)]
    public DorrovanSubscriptionAttribute DorrovanSubscription { get; set; }
  }
}
