/*
 * Reply body saying whether an association exists, with a user_uid that defaults to an empty
 * string rather than null.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class AssociatedResponse
    {
        [JsonProperty("associated", Order = 1)]
        public bool Associated { get; set; }
        [JsonProperty("user_uid", Order = 2)]
        public string UserUid { get; set; } = "";

        public AssociatedResponse()
        {
            
        }
    }
}
