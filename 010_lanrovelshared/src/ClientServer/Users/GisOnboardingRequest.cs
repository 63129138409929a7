/*
 * Sealable, client-restricted request that onboards a user from a gis_uid, with an email and a
 * user uid. GetSealedInvariants covers GisUid, Email, UserUid and the seal metadata. ClientId,
 * ClientSecret, ClientTimestamp, AppClientId and Seal stay outside the string.
 */
using System;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GisOnboardingRequest : ClientRestrictedRequest, ISealable
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("gis_uid", Order = 3)]
        public string GisUid { get; set; } = "";
        [JsonProperty("email", Order = 4)]
        public string Email { get; set; } = "";
        [JsonProperty("user_uid", Order = 5)]
        public string UserUid { get; set; } = "";
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        /// <summary>
        /// Defaults to one hour after construction, 3600 seconds past the current Unix time.
        /// </summary>
        [JsonProperty("seal_valid_until", Order = 6)]
        public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600L;
        [JsonProperty("seal_key_id", Order = 7)]
        public string SealKeyId { get; set; }
        [JsonProperty("seal", Order = 8)]
        public string Seal { get; set; }

        [JsonProperty("app_client_id", Order = 9)]
        public string AppClientId { get; set; } = "";

        /// <summary>
        /// Binds the three identity fields to the seal key and expiry, so a string taken before a
        /// change to GisUid, Email or UserUid no longer matches one taken after it.
        /// </summary>
        public string GetSealedInvariants()
        {
            return SnakeSerializer.Serialize(new
            {
                GisUid,
                Email,
                UserUid,
                SealKeyId,
                SealValidUntil
            });
        }
    }
}
