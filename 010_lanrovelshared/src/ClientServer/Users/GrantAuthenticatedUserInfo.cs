/*
 * Session payload for a grant user: everything in AuthenticatedUserInfo plus the grant's id, type,
 * reference, attributes, code, maximum expiry, parent grant and real user.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GrantAuthenticatedUserInfo : AuthenticatedUserInfo
    {
        /* New json-hierarchy for grant users.
        */
        
        [JsonProperty("grant_id", Order = 100)]
        public string GrantId { get; set; } = "";
        /// <summary>
        /// Orders of 100 and above place these keys after the inherited ones, which use 1 through
        /// 13.
        /// </summary>
        [JsonProperty("grant_type", Order = 101)]
        public string GrantType { get; set; } = "";
        [JsonProperty("grant_ref", Order = 102)]
        public string GrantRef { get; set; } = "";
        [JsonProperty("grant_attrs", Order = 103)]
        public Dictionary<string, string> GrantAttrs { get; set; } = new Dictionary<string, string>();
        [JsonProperty("grant_code", Order = 104)]
        public string GrantCode { get; set; } = "";
        [JsonProperty("max_expires_at", Order = 104)]
        public long MaxExpiresAt { get; set; }
        [JsonProperty("parent_grant_id", Order = 105)]
        public string ParentGrantId { get; set; } = "";
        [JsonProperty("real_user_uid", Order = 105)]
        public string RealUserUid { get; set; } = "";
        [JsonProperty("real_user_username", Order = 106)]
        public string RealUserUsername { get; set; } = "";
        
        /// <summary>
        /// Only a parameterless constructor exists, so unlike RenamedAuthenticatedUserInfo this
        /// type offers no way to build from an existing session.
        /// </summary>
        public GrantAuthenticatedUserInfo() {}
    }
}
