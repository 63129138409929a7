/*
 * Request assigning a username to the user identified by user_uid, with both values defaulting to
 * empty strings.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class PiaSetUsernameRequest
    {
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";
        [JsonProperty("username", Order = 2)]
        public string Username { get; set; } = "";
        
        public PiaSetUsernameRequest()
        {
            
        }
    }
}
