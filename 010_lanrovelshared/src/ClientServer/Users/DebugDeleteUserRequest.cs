/*
 * Sealable, client-restricted request that names one user by username for deletion. Its sealed
 * string covers only Username and the seal metadata, so the credentials and ClientTimestamp can
 * change without altering it.
 */
using System;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class DebugDeleteUserRequest : ClientRestrictedRequest, ISealable
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("username", Order = 3)]
        public string Username { get; set; } = "";
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        /// <summary>
        /// Defaults to the construction time plus 3600 seconds, which gives one hour of validity
        /// unless the caller overrides it.
        /// </summary>
        [JsonProperty("seal_valid_until", Order = 15)]
        public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600L;
        [JsonProperty("seal_key_id", Order = 16)]
        public string SealKeyId { get; set; }
        [JsonProperty("seal", Order = 17)]
        public string Seal { get; set; }

        public string GetSealedInvariants()
        {
            return SnakeSerializer.Serialize(new
            {
                Username,
                SealKeyId,
                SealValidUntil
            });
        }
    }
}
