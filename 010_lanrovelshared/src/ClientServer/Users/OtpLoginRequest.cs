/*
 * Request body that starts an email one-time-password login; it extends ClientRestrictedRequest
 * with client credentials, a timestamp, the email and the app's client id.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
  public class OtpLoginRequest : ClientRestrictedRequest
  {
    [JsonProperty("client_id", Order = 1)]
    public string ClientId { get; set; } = "";
    [JsonProperty("client_secret", Order = 2)]
    public string ClientSecret { get; set; } = "";
    [JsonProperty("client_timestamp", Order = 3)]
    public long ClientTimestamp { get; set; } = 0;

    [JsonProperty("email", Order = 3)]
    public string Email { get; set; } = "";
    [JsonProperty("app_client_id", Order = 4)]
    public string AppClientId { get; set; } = "";
  }
}
