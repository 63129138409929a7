/*
 * Request body naming the gis_uid to dissociate, with a value that defaults to an empty string.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GisDissociateRequest
    {
        [JsonProperty("gis_uid", Order = 1)]
        public string GisUid { get; set; } = "";
        
        public GisDissociateRequest()
        {
            
        }
    }
}
