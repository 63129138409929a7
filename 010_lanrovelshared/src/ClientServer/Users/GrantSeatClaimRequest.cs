/*
 * Request body that claims a grant seat with the grant id and its code, both empty strings by
 * default.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GrantSeatClaimRequest
    {
        [JsonProperty("grant_id", Order = 1)]
        public string GrantId { get; set; } = "";
        [JsonProperty("grant_code", Order = 2)]
        public string GrantCode { get; set; } = "";

        public GrantSeatClaimRequest() {}
    }
}
