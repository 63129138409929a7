/*
 * Token issued for a claimed grant seat, holding an access token, the seat's user uid, the real
 * user's uid and an expires_at value. Strings default to empty and the expiry to zero.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GrantSeatClaimToken
    {
        [JsonProperty("access_token", Order = 1)]
        public string AccessToken { get; set; } = "";
        [JsonProperty("user_uid", Order = 2)]
        public string UserUid { get; set; } = "";
        [JsonProperty("real_user_uid", Order = 3)]
        public string RealUserUid { get; set; } = "";
        [JsonProperty("expires_at", Order = 4)]
        public long ExpiresAt { get; set; }

        public GrantSeatClaimToken() {}
    }
}
