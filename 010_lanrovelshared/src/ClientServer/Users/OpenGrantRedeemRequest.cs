/*
 * Redemption request for an open grant by code. The type does no normalization and holds the code
 * as entered, while OpenGrantCodes supplies that step. DisplayName is dropped from the JSON when
 * null.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class OpenGrantRedeemRequest
    {
        [JsonProperty("code", Order = 1)]
        public string Code { get; set; } = "";
        [JsonProperty("display_name", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string DisplayName { get; set; }
        [JsonProperty("as_real_user", Order = 3)]
        public bool AsRealUser { get; set; }
    }
}
