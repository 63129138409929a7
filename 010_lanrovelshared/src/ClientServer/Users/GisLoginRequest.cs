/*
 * Client-restricted login by gis_uid that carries client credentials, a client timestamp and an
 * app client id. It does not implement ISealable, so unlike GisOnboardingRequest it has no seal
 * fields or sealed string.
 */
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GisLoginRequest : ClientRestrictedRequest
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("gis_uid", Order = 3)]
        public string GisUid { get; set; } = "";
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        [JsonProperty("app_client_id", Order = 4)]
        public string AppClientId { get; set; } = "";
    }
}
