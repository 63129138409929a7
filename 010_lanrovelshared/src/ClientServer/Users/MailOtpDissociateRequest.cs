/*
 * Request body naming the email address to dissociate from mail OTP, which defaults to empty.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class MailOtpDissociateRequest
    {
        [JsonProperty("email", Order = 1)]
        public string Email { get; set; } = "";
        
        public MailOtpDissociateRequest()
        {
            
        }
    }
}
