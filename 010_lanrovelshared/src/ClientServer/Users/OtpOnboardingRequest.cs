/*
 * Request that onboards a user through an email one-time password, carrying client credentials,
 * the email and the user uid. It implements ISealable: SealKeyId and Seal hold the seal, and
 * GetSealedInvariants picks which fields the sealed string covers.
 */
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;
using System;

namespace lanrovel.shared.ClientServer.Users
{
  public class OtpOnboardingRequest : ClientRestrictedRequest, ISealable
  {
    [JsonProperty("client_id", Order = 1)]
    public string ClientId { get; set; } = "";
    [JsonProperty("client_secret", Order = 2)]
    public string ClientSecret { get; set; } = "";
    [JsonProperty("client_timestamp", Order = 3)]
    public long ClientTimestamp { get; set; } = 0;
    [JsonProperty("email", Order = 3)]
    public string Email { get; set; } = "";
    [JsonProperty("user_uid", Order = 4)]
    public string UserUid { get; set; } = "";
    /// <summary>
    /// The initializer runs at construction, so a request built at Unix time 1000 defaults to 4600
    /// (1000 + 60 * 60); a deserialized value replaces it.
    /// </summary>
    [JsonProperty("seal_valid_until", Order = 5)]
    public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 * 60; // 1 hour
    [JsonProperty("seal_key_id", Order = 6)]
    public string SealKeyId { get; set; }
    [JsonProperty("seal", Order = 7)]
    public string Seal { get; set; }
    [JsonProperty("app_client_id", Order = 8)]
    public string AppClientId { get; set; } = "";

    /// <summary>
    /// Only Email, UserUid, SealKeyId and SealValidUntil go into this SnakeSerializer string; the
    /// client credentials, timestamp and AppClientId are left out of it.
    /// </summary>
    public string GetSealedInvariants()
    {
      return SnakeSerializer.Serialize(new { Email, UserUid, SealKeyId, SealValidUntil });
    }
  }
}
