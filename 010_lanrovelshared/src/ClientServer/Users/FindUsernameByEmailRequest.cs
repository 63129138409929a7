/*
 * Sealable, client-restricted request that looks up a username by email address. Only Email,
 * SealKeyId and SealValidUntil enter the sealed string, so the credentials and timestamp can vary
 * without changing it.
 */
using System;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class FindUsernameByEmailRequest : ClientRestrictedRequest, ISealable
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("email", Order = 3)]
        public string Email { get; set; } = "";
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        /// <summary>
        /// Defaults to the construction time plus 3600 seconds, so a request built at Unix time
        /// 1000 is valid until 4600 unless overridden.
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
                Email,
                SealKeyId,
                SealValidUntil
            });
        }
    }
}
