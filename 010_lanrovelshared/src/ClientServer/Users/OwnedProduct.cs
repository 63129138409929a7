/*
 * One product a user holds, with a valid_from and valid_to pair. Both bounds are zero until set,
 * and Product starts empty.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class OwnedProduct
    {
        [JsonProperty("product", Order = 1)]
        public string Product { get; set; } = "";
        [JsonProperty("valid_from", Order = 2)]
        public long ValidFrom { get; set; }
        [JsonProperty("valid_to", Order = 3)]
        public long ValidTo { get; set; }

        public OwnedProduct()
        {
            
        }
    }
}
