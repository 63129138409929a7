/*
 * Session payload for an authenticated user, holding identity, attributes, tokens with their
 * expiry values, roles and flags, serialized with snake_case keys in a fixed order. The protected
 * constructor lets derived session types start from an existing session and add their own fields.
 */
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class AuthenticatedUserInfo
    {
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";
        [JsonProperty("username", Order = 2)]
        public string Username { get; set; } = "";
        [JsonProperty("attributes", Order = 3)]
        public UserAttribute[] Attributes { get; set; } = new UserAttribute[0];
        
        [JsonProperty("access_token", Order = 4)]
        public string AccessToken { get; set; } = "";
        [JsonProperty("expires_in", Order = 5)]
        public uint ExpiresIn { get; set; }
        [JsonProperty("expires_at", Order = 6)]
        public long ExpiresAt { get; set; }
        [JsonProperty("scope", Order = 7)]
        public string Scope { get; set; } = "";
        [JsonProperty("refresh_token", Order = 8)]
        public string RefreshToken { get; set; } = "";
        [JsonProperty("refresh_expires_at", Order = 9)]
        public long RefreshExpiresAt { get; set; }
        /// <summary>
        /// Starts as an empty array, as Attributes does, so a fresh object serializes [] rather
        /// than null.
        /// </summary>
        [JsonProperty("roles", Order = 10)]
        public string[] Roles { get; set; } = new string[0];
        [JsonProperty("category", Order = 11)]
        public string Category { get; set; } = "";
        [JsonProperty("test_account", Order = 12)]
        public bool TestAccount { get; set; }
        /// <summary>
        /// Defaults to true, so JSON that omits username_change_allowed deserializes with the
        /// change allowed.
        /// </summary>
        [JsonProperty("username_change_allowed", Order = 13)]
        public bool UsernameChangeAllowed { get; set; } = true;
        
        public AuthenticatedUserInfo()
        {
            
        }
        /// <summary>
        /// Copies every property from source. Attributes and Roles are array references, so the new
        /// object shares those arrays with source, and changes to their elements show in both. A
        /// null source throws NullReferenceException on the first access.
        /// </summary>
        protected AuthenticatedUserInfo(AuthenticatedUserInfo source)
        {
            UserUid = source.UserUid;
            Username = source.Username;
            Attributes = source.Attributes;
            AccessToken = source.AccessToken;
            ExpiresIn = source.ExpiresIn;
            ExpiresAt = source.ExpiresAt;
            Scope = source.Scope;
            RefreshToken = source.RefreshToken;
            RefreshExpiresAt = source.RefreshExpiresAt;
            Roles = source.Roles;
            Category = source.Category;
            TestAccount = source.TestAccount;
            UsernameChangeAllowed = source.UsernameChangeAllowed;
        }
    }
}
