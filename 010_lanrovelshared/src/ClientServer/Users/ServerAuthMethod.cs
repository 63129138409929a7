using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
  /// <summary>
  /// Pure data class for display purposes.
  /// Tells you HOW a user can authenticate (password, PK, Google, etc.)
  /// but not WHICH account to use (no auth_method/auth_account).
  /// Know your auth mechanisms — your auth_account is unique to you.
  /// </summary>
  public class ServerAuthMethod
  {
    /// <summary>
    /// Only the mechanism is carried, never the account identifier, so this object can be shown
    /// without exposing credentials.
    /// </summary>
    [JsonProperty("auth_method", Order = 1)]
    public string AuthMethod { get; set; } = "";   // Auth mechanism: "password", "pk", "google", "facebook", "apple"
    [JsonProperty("hint", Order = 2)]
    public string Hint { get; set; } = "";          // Friendly name: "EMAIL", "PASSWORD", "PUBLIC KEY"
    /// <summary>
    /// This is an opaque handle the client sends back to name the account, not the account
    /// identifier itself.
    /// </summary>
    [JsonProperty("account_uid", Order = 3)]
    public string AccountUid { get; set; } = "";    // Unique ID for this account (client uses to refer back to account)
  }
}
