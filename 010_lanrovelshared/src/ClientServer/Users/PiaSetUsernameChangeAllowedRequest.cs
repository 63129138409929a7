/*
 * Request setting whether a user may change their username. Allowed defaults to true, so a body
 * without allowed grants permission.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class PiaSetUsernameChangeAllowedRequest
    {
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";
        [JsonProperty("allowed", Order = 2)]
        public bool Allowed { get; set; } = true;
        
        public PiaSetUsernameChangeAllowedRequest()
        {
            
        }
    }
}
