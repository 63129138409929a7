using Newtonsoft.Json;
namespace lanrovel.shared.ClientServer.Users
{
  /// <summary>
  /// Client-facing request to change the caller's own username. Mirrors the
  /// shape of the other rate-limited userless-by-auth-token endpoints
  /// (AcceptSpecialGrantRequest) — the server derives the target user from
  /// the session's auth token, never from a client-supplied user id.
  /// </summary>
  public class SetUsernameRequest
  {
    /// <summary>
    /// The server validates this against UsernameRules. The user it applies to comes from the auth
    /// token, never from this body.
    /// </summary>
    [JsonProperty("username", Order = 1)]
    public string Username { get; set; } = "";
    /// <summary>
    /// The same ClientId appears in other requests.
    /// </summary>
    [JsonProperty("client_id", Order = 2)]
    public string ClientId { get; set; } = "";
  }
}
