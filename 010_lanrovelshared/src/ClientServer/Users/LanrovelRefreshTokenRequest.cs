/*
 * Token refresh request carrying the user uid, client credentials and refresh token, plus the
 * flags force_refresh and bglweb_grant, both false unless set. Unlike the sealed requests, it has
 * no seal fields and does not implement ClientRestrictedRequest.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class LanrovelRefreshTokenRequest
    {
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";
        [JsonProperty("client_id", Order = 2)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 3)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("refresh_token", Order = 4)]
        public string RefreshToken { get; set; } = "";
        [JsonProperty("force_refresh", Order = 5)]
        public bool ForceRefresh { get; set; }
        [JsonProperty("bglweb_grant", Order = 6)]
        public bool BglwebGrant { get; set; }

        public LanrovelRefreshTokenRequest()
        {
            
        }
    }
}
