using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    /// <summary>
    /// One account as the admin listings and lookups return it.
    /// </summary>
    public class AdminUserListResponse : Models.User
    {
    }

    /// <summary>
    /// One live token of an account; its fingerprint is what a revoke names.
    /// </summary>
    public class AdminTokenInfo
    {
        [JsonProperty("token_fingerprint", Order = 1)]
        public string TokenFingerprint { get; set; } = "";
        [JsonProperty("expires_at", Order = 2)]
        public long ExpiresAt { get; set; }
    }

    /// <summary>
    /// Admin requests name the target account by username.
    /// </summary>
    public class AdminUsernameRequest
    {
        /// <summary>
        /// Order 1 here and Order 2 in each subclass keep username first in the serialized JSON.
        /// </summary>
        [JsonProperty("username", Order = 1)]
        public string Username { get; set; } = "";
    }

    public class AdminMailOtpRequest : AdminUsernameRequest
    {
        [JsonProperty("email", Order = 2)]
        public string Email { get; set; } = "";
    }

    public class AdminSetPasswordRequest : AdminUsernameRequest
    {
        [JsonProperty("password", Order = 2)]
        public string Password { get; set; } = "";
    }

    public class AdminSetRolesRequest : AdminUsernameRequest
    {
        /// <summary>
        /// Defaults to an empty list, so an unset Roles serializes as [] rather than null.
        /// </summary>
        [JsonProperty("roles", Order = 2)]
        public List<string> Roles { get; set; } = new();
    }

    public class AdminSetUsernameRequest : AdminUsernameRequest
    {
        [JsonProperty("new_username", Order = 2)]
        public string NewUsername { get; set; } = "";
    }

    public class AdminSetUsernameChangeAllowedRequest : AdminUsernameRequest
    {
        /// <summary>
        /// False by default, so a request built without setting it sends false.
        /// </summary>
        [JsonProperty("allowed", Order = 2)]
        public bool Allowed { get; set; }
    }

    public class AdminGisDissociateRequest : AdminUsernameRequest
    {
        [JsonProperty("gis_uid", Order = 2)]
        public string GisUid { get; set; } = "";
    }

    public class AdminTokenRevokeRequest : AdminUsernameRequest
    {
        /// <summary>
        /// The only nullable field here; its default is null, not an empty string.
        /// </summary>
        [JsonProperty("token_fingerprint", Order = 2)]
        public string? TokenFingerprint { get; set; }
    }
}
