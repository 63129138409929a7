/*
 * Interface for requests that carry a client id, a client secret and a client timestamp, and it
 * declares their JSON names.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public interface ClientRestrictedRequest
    {
        [JsonProperty("client_id", Order = 1)]
        string ClientId { get; set; }
        [JsonProperty("client_secret", Order = 2)]
        string ClientSecret { get; set; }
        [JsonProperty("client_timestamp", Order = 3)]
        long ClientTimestamp { get; set; }
    }
}
