/*
 * Validity interval of a subscription as two long bounds, valid_from and valid_to, both zero on a
 * fresh object.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class DorrovanSubscriptionAttribute
    {
        [JsonProperty("valid_from", Order = 1)]
        public long ValidFrom { get; set; }
        [JsonProperty("valid_to", Order = 2)]
        public long ValidTo { get; set; }

        public DorrovanSubscriptionAttribute()
        {
            
        }
    }
}
