/*
 * Models.User extended with a username_propagation object, written at order 100 and left out of
 * the JSON when null. The second constructor passes user to the base constructor before attaching
 * propagation.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class RenamedUser : Models.User
    {
        [JsonProperty("username_propagation", Order = 100, NullValueHandling = NullValueHandling.Ignore)]
        public UsernamePropagation UsernamePropagation { get; set; }

        public RenamedUser() {}
        
        public RenamedUser(Models.User user, UsernamePropagation propagation) : base(user)
        {
            UsernamePropagation = propagation;
        }
    }
}
