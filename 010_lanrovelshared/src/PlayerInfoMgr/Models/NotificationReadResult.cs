using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Response of the bulk read endpoints
    /// (<c>POST /player_info/{userUid}/notifications/read</c> and
    /// <c>POST /player_info/{userUid}/notifications/read_all</c>).
    /// <see cref="Updated"/> holds the refreshed form of every notification whose
    /// read marker actually moved — already read notifications are left out, so
    /// the receiver's standing refresh skips them and the other connected tabs
    /// of the receiver update their own copies; <see cref="NotFound"/> lists the
    /// requested uids that addressed no notification of that receiver (always
    /// empty for <c>read_all</c>).
    /// </summary>
    public class NotificationReadResult
    {
        /// <summary>The notifications whose read marker was actually set.</summary>
        [JsonProperty("updated", Order = 1)]
        public List<PlayerNotification> Updated { get; set; } = new List<PlayerNotification>();

        /// <summary>The requested uids that addressed no notification of that receiver.</summary>
        [JsonProperty("not_found", Order = 2)]
        public List<string> NotFound { get; set; } = new List<string>();
    }
}
