/*
 * Reply body carrying one flag, exists, which is false until set.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class ExistsResponse
    {
        [JsonProperty("exists", Order = 1)]
        public bool Exists { get; set; }

        public ExistsResponse()
        {
            
        }
    }
}
