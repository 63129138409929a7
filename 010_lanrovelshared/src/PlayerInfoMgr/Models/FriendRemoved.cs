using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Response of <c>POST /player_info/{userUid}/friend/remove</c> — whether
    /// the carried symmetric side was removed (a side that did not exist
    /// removes nothing), carried for the caller's own account only.
    /// </summary>
    public class FriendRemoved
    {
        /// <summary>Whether the carried symmetric side was removed.</summary>
        [JsonProperty("removed", Order = 1)]
        public bool Removed { get; set; }

        /// <summary>Whether the requester's own account view was removed.</summary>
        [JsonProperty("own_removed", Order = 2)]
        public bool OwnRemoved { get; set; }

        /// <summary>
        /// Whether the other account's view was removed too — only the
        /// tu:-token path carries it; the friend-tag-value path has no further
        /// hop ("eventual convergence" of the legacy hand contract).
        /// </summary>
        [JsonProperty("other_removed", Order = 3)]
        public bool OtherRemoved { get; set; }
    }
}
