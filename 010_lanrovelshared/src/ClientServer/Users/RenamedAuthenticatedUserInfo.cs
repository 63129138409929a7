/*
 * Session payload extended with a username_propagation object, which is serialized after the base
 * fields and omitted when null.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class RenamedAuthenticatedUserInfo : AuthenticatedUserInfo
    {
        [JsonProperty("username_propagation", Order = 100, NullValueHandling = NullValueHandling.Ignore)]
        public UsernamePropagation UsernamePropagation { get; set; }
        
        public RenamedAuthenticatedUserInfo() {}
        
        /// <summary>
        /// Copies the session through the protected base constructor, so its arrays stay shared
        /// with session, and then attaches propagation.
        /// </summary>
        public RenamedAuthenticatedUserInfo(AuthenticatedUserInfo session, UsernamePropagation propagation)
            : base(session)
        {
            UsernamePropagation = propagation;
        }
    }
}
