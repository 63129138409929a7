/*
 * Wraps a string with the id of its signing key and a signature. SignedMessage adds a generated
 * uid and can be built from a bare SignedString.
 */
using System;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Common {
    public class SignedString {
        [JsonProperty(Order = 2)]
        public string Data { get; set; } = "";

        [JsonProperty(Order = 3)]
        public string SignKeyId { get; set; } = "";
        [JsonProperty(Order = 3)]
        public string Signature { get; set; } = "";
   }

   public class SignedMessage : SignedString {
        /// <summary>
        /// Each new message gets "Msg_" followed by a fresh Guid unless the uid is assigned.
        /// </summary>
        [JsonProperty(Order = 1)]
        public string Uid { get; set; } = "Msg_" + Guid.NewGuid();

        /// <summary>
        /// Copies the three signed fields, while Uid is newly generated rather than taken from the
        /// input. A null input throws ArgumentNullException.
        /// </summary>
        public static SignedMessage FromSignedString( SignedString? signedString) {
            if (signedString == null) {
                throw new ArgumentNullException(nameof(signedString));
            }
            return new SignedMessage {
                Data = signedString.Data,
                SignKeyId = signedString.SignKeyId,
                Signature = signedString.Signature,
            };
        }
   }
}
