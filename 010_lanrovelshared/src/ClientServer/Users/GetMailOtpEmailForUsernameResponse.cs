/*
 * Reply carrying a single email field, which is null unless the server sets it.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GetMailOtpEmailForUsernameResponse
    {
        [JsonProperty("email", Order = 1)]
        public string Email { get; set; }
    }
}
