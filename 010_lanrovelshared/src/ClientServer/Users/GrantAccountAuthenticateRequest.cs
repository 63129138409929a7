/*
 * Authentication request for a grant account by id and code, with an optional display name and a
 * flag to act as the real user. DisplayName is left out of the JSON entirely when it is null.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GrantAccountAuthenticateRequest
    {
        [JsonProperty("grant_id", Order = 1)]
        public string GrantId { get; set; } = "";
        [JsonProperty("grant_code", Order = 2)]
        public string GrantCode { get; set; } = "";
        [JsonProperty("display_name", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public string DisplayName { get; set; }
        [JsonProperty("as_real_user", Order = 4)]
        public bool AsRealUser { get; set; }

        public GrantAccountAuthenticateRequest() {}
    }
}
