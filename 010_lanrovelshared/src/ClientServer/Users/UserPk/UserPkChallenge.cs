/*
 * Wire shapes for public-key login. A challenge request names the user by username and email
 * fields; the response returns the key salt, a challenge id, a nonce, a server signature with its
 * key id, an expiry and a salt-rotation flag. The associate request registers a public key with
 * its salt and client id.
 */
using Newtonsoft.Json;
namespace lanrovel.shared.ClientServer.Users.UserPk
{
  /// <summary>
  /// DB record for a pending PK login challenge.
  /// One-time use, expires after 60s.
  /// </summary>
  public class UserPkChallengeRequest
  {
    [JsonProperty("username")]
    public string Username { get; set; } = "";
    [JsonProperty("email")]
    public string Email { get; set; } = "";
  }

  public class UserPkChallengeResponse
  {
    [JsonProperty("pk_salt")]
    public string PkSalt { get; set; } = "";
    [JsonProperty("challenge_id")]
    public string ChallengeId { get; set; } = "";
    [JsonProperty("nonce")]
    public string Nonce { get; set; } = "";
    [JsonProperty("server_signature")]
    public string ServerSignature { get; set; } = "";
    [JsonProperty("kid")]
    public string Kid { get; set; } = "";
    [JsonProperty("expires_at")]
    public long ExpiresAt { get; set; } = 0;
    [JsonProperty("rotate_salt")]
    public bool RotateSalt { get; set; } = false;
  }

  /// <summary>
  /// DB record for a user's registered public key (trust-on-first-use).
  /// </summary>
  public class UserPkAssociateRequest
  {
    [JsonProperty("public_key")]
    public string PublicKey { get; set; } = "";
    [JsonProperty("client_id")]
    public string ClientId { get; set; } = "";
    [JsonProperty("pk_salt")]
    public string PkSalt { get; set; } = "";
  }

  /// <summary>
  /// Completes a login: ChallengeId and Nonce carry back the values from UserPkChallengeResponse,
  /// alongside the user's signature and client id.
  /// </summary>
  public class UserPkLoginRequest
  {
    [JsonProperty("username")]
    public string Username { get; set; } = "";
    [JsonProperty("email")]
    public string Email { get; set; } = "";
    [JsonProperty("challenge_id")]
    public string ChallengeId { get; set; } = "";
    [JsonProperty("nonce")]
    public string Nonce { get; set; } = "";
    [JsonProperty("user_signature")]
    public string UserSignature { get; set; } = "";
    [JsonProperty("client_id")]
    public string ClientId { get; set; } = "";
  }
}
