/*
 * Request body for creating a grant account, with a type, a reference, a maximum duration in
 * seconds, free-form string attributes and an open flag. Attributes starts as an empty dictionary,
 * so it serializes as {} when nothing is added.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class CreateGrantAccountRequest
    {
        [JsonProperty("grant_type", Order = 1)]
        public string GrantType { get; set; } = "";
        [JsonProperty("grant_ref", Order = 2)]
        public string GrantRef { get; set; } = "";
        [JsonProperty("max_duration_in_secs", Order = 3)]
        public int MaxDurationInSecs { get; set; }
        [JsonProperty("attributes", Order = 4)]
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        [JsonProperty("open", Order = 5)]
        public bool Open { get; set; }
        
        public CreateGrantAccountRequest() {}
    }
}
