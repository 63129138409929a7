/*
 * Lookup result with a username, a list of auth methods and a user uid. Username and UserUid
 * default to null, while AuthMethods starts as an empty list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class FindUsernameByEmailResponse
    {
        [JsonProperty("username", Order = 1)]
        public string Username { get; set; }
        [JsonProperty("auth_methods", Order = 2)]
        public List<string> AuthMethods { get; set; } = new List<string>();
        [JsonProperty("user_uid", Order = 3)]
        public string UserUid { get; set; }
    }
}
