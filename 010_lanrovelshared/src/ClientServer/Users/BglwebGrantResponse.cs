/*
 * Reply body reporting whether a grant was given and its expires_at value, which default to false
 * and zero.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class BglwebGrantResponse
    {
        [JsonProperty("granted", Order = 1)]
        public bool Granted { get; set; }
        [JsonProperty("expires_at", Order = 2)]
        public long ExpiresAt { get; set; }

        public BglwebGrantResponse()
        {
            
        }
    }
}
