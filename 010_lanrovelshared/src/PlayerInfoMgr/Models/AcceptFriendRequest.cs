using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Request body of <c>POST /player_info/{userUid}/friend/accept</c> — the
    /// message of a friend invitation choice: the other account and their
    /// declared friend-tag value. The ack names the destination channel 0 of the
    /// other account, whose handler sets the mirrored tag the symmetric way.
    /// </summary>
    public class AcceptFriendRequest
    {
        /// <summary>Uid of the inviting account.</summary>
        [JsonProperty("user_uid", Order = 1)]
        public string? UserUid { get; set; }

        /// <summary>The inviter's declared value of their tag toward the own account.</summary>
        [JsonProperty("tag_value", Order = 2)]
        public string? TagValue { get; set; }
    }
}
