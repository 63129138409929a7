using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// One entry of <c>GET /player_info/{userUid}/friends</c>: a raw
    /// symmetric-friend record — the other user and the serving user's declared
    /// value of their friend tag toward them. The owner view joins the username
    /// from the table base's first-15-chars tag before display; this node
    /// carries only server-stored columns.
    /// </summary>
    public class PlayerFriend
    {
        /// <summary>Uid of the other user.</summary>
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";

        /// <summary>Username of the other user, joined from the account index.</summary>
        [JsonProperty("username", Order = 2)]
        public string Username { get; set; } = "";

        /// <summary>
        /// This uses the same "tag_value" JSON name as AcceptFriendRequest and PlayerTag. It is
        /// non-null here and defaults to an empty string.
        /// </summary>
        [JsonProperty("tag_value", Order = 3)]
        public string TagValue { get; set; } = "";

        /// <summary>
        /// Both timestamps are plain longs, so an unset value serializes as 0, not null.
        /// </summary>
        [JsonProperty("created_at", Order = 4)]
        public long CreatedAt { get; set; }

        [JsonProperty("updated_at", Order = 5)]
        public long UpdatedAt { get; set; }
    }
}
