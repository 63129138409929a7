using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// One channel-3 notification record as served to the inbox and as the
    /// payload of notification socket updates and downloads. The same form is
    /// sent with notification uploads, where the server fills
    /// <see cref="CreatedBy"/> and <see cref="ReadAt"/> (the sender's
    /// <c>UserUid</c> and <c>null</c> = unread) from the request's origin —
    /// they are accepted and ignored when sent by a client. Fields shared with
    /// channel 2 duty keep its audit meanings; channel 3 leaves the modification
    /// counters to the server and reuses <see cref="ReadAt"/> as the
    /// author-side marker. <see cref="Uid"/>, <see cref="ChannelUid"/> and
    /// <see cref="Type"/> are node 20's canonical names (the table-record JSON
    /// shape); node 2's legacy names live in the channel-2 catalog and are
    /// mapped when folded into the summary.
    /// </summary>
    public class PlayerNotification
    {
        /// <summary>Notification id — the primary key on both nodes (the legacy field 61).</summary>
        [JsonProperty("uid", Order = 1)]
        public string Uid { get; set; } = "";

        /// <summary>
        /// Audience. <see cref="PlayerGroups.ThePIAs"/> addresses the group;
        /// anything else is the recipient's uid — the sender's uid on their own
        /// mirrored copy.
        /// </summary>
        [JsonProperty("channel_uid", Order = 2)]
        public string ChannelUid { get; set; } = "";

        /// <summary>Type tag (8 chars, the legacy field 33).</summary>
        [JsonProperty("type", Order = 3)]
        public string Type { get; set; } = "";

        /// <summary>The opaque JSON object (the message payload); not interpreted server-side.</summary>
        [JsonProperty("payload", Order = 4)]
        public JObject? Payload { get; set; }

        /// <summary>Date the notification was issued (unix milliseconds; the legacy field 64).</summary>
        [JsonProperty("issued_at", Order = 5)]
        public long IssuedAt { get; set; }

        /// <summary>Sender's user uid, set by the server (the legacy duty field 30).</summary>
        [JsonProperty("created_by", Order = 6)]
        public string CreatedBy { get; set; } = "";

        /// <summary>Date the notification expires (unix milliseconds; the legacy duty field 31); null clears.</summary>
        [JsonProperty("expires_at", Order = 7)]
        public long? ExpiresAt { get; set; }

        /// <summary>Reference uid of another record of the system (the legacy duty field 27).</summary>
        [JsonProperty("ref_uid", Order = 8)]
        public string? RefUid { get; set; }

        /// <summary>
        /// Date the notification was opened (unix milliseconds, the legacy duty
        /// field 28); null clears, i.e. the notification is unread.
        /// </summary>
        [JsonProperty("read_at", Order = 9)]
        public long? ReadAt { get; set; }
    }
}
