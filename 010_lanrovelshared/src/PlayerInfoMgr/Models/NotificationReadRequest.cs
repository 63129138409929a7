using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Request body of <c>POST /player_info/{userUid}/notifications/read</c> —
    /// sets the read marker of several channel-3 notifications at once. Every
    /// listed uid must resolve to a notification of that receiver; the whole
    /// request fails otherwise, with no modification applied.
    /// </summary>
    public class NotificationReadRequest
    {
        /// <summary>Maximum number of uids accepted in one request.</summary>
        public const int MaxUids = 100;

        /// <summary>The uids of the notifications to mark as read.</summary>
        [JsonProperty("uids", Order = 1)]
        public List<string> Uids { get; set; } = default!;
    }
}
