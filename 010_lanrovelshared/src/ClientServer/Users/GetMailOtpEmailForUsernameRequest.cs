/*
 * Sealable, client-restricted request asking for the mail OTP email address tied to a username,
 * together with an email hint. Username, EmailHint and the seal metadata make up the sealed
 * string, while ClientId, ClientSecret, ClientTimestamp and Seal do not.
 */
using System;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GetMailOtpEmailForUsernameRequest : ClientRestrictedRequest, ISealable
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("username", Order = 3)]
        public string Username { get; set; } = "";
        [JsonProperty("email_hint", Order = 4)]
        public string EmailHint { get; set; } = "";
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        /// <summary>
        /// Default validity runs one hour from construction, the current Unix seconds plus 3600.
        /// </summary>
        [JsonProperty("seal_valid_until", Order = 15)]
        public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600L;
        [JsonProperty("seal_key_id", Order = 16)]
        public string SealKeyId { get; set; }
        [JsonProperty("seal", Order = 17)]
        public string Seal { get; set; }

        /// <summary>
        /// EmailHint is sealed along with Username, so changing either one after the string was
        /// taken gives a different result.
        /// </summary>
        public string GetSealedInvariants()
        {
            return SnakeSerializer.Serialize(new
            {
                Username,
                EmailHint,
                SealKeyId,
                SealValidUntil
            });
        }
    }
}
