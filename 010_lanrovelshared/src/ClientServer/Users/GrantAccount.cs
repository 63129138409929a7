/*
 * Full JSON record of a grant account, with its identifiers and code, the creator, creation and
 * expiry values, string attributes, the real-user uid and username, a parent grant id, a
 * redemption counter and open-grant settings. Every string defaults to empty and the attributes to
 * an empty dictionary, so a fresh object serializes no nulls.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class GrantAccount
    {
        [JsonProperty("grant_id", Order = 1)]
        public string GrantId { get; set; } = "";
        [JsonProperty("grant_type", Order = 2)]
        public string GrantType { get; set; } = "";
        [JsonProperty("grant_ref", Order = 3)]
        public string GrantRef { get; set; } = "";
        [JsonProperty("grant_code", Order = 4)]
        public string GrantCode { get; set; } = "";
        [JsonProperty("created_at", Order = 5)]
        public long CreatedAt { get; set; }
        [JsonProperty("created_by_username", Order = 6)]
        public string CreatedByUsername { get; set; } = "";
        [JsonProperty("created_by_uid", Order = 7)]
        public string CreatedByUid { get; set; } = "";
        [JsonProperty("expires_at", Order = 8)]
        public long ExpiresAt { get; set; }
        [JsonProperty("attributes", Order = 9)]
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        [JsonProperty("max_expires_at", Order = 10)]
        public long MaxExpiresAt { get; set; }
        [JsonProperty("real_user_uid", Order = 11)]
        public string RealUserUid { get; set; } = "";
        [JsonProperty("real_user_username", Order = 12)]
        public string RealUserUsername { get; set; } = "";
        [JsonProperty("parent_grant_id", Order = 13)]
        public string ParentGrantId { get; set; } = "";
        /// <summary>
        /// Plain int counter that starts at zero; nothing in this type bounds or increments it.
        /// </summary>
        [JsonProperty("redemption_count", Order = 14)]
        public int RedemptionCount { get; set; }
        /// <summary>
        /// Serialized under is_open, while CreateGrantAccountRequest names its flag open, so the
        /// two types do not share a key for it.
        /// </summary>
        [JsonProperty("is_open", Order = 15)]
        public bool IsOpen { get; set; }
        [JsonProperty("open_code", Order = 16)]
        public string OpenCode { get; set; } = "";
        
        public GrantAccount() {}
    }
}
