using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Request body of <c>POST /player_info/{userUid}/private_info/init</c> — the
    /// one-time record of a new player's discovery trail and marketing source. The
    /// private room is admin-only, with no self write, so the signup page writes via
    /// session storage then this dedicated route; the server verifies the session
    /// against the path uid and row existence, and the write happens only when the
    /// room's <c>updated_at</c> is unset (never set by legacy AWS). Creation fields
    /// only: no version bump, no channel-0 re-dispatch.
    /// </summary>
    public class InitPlayerInfoRequest
    {
        /// <summary>Maximum number of discovery-trail items accepted.</summary>
        public const int MaxOriginTrailItems = 32;

        /// <summary>Maximum serialized size of the discovery trail, in bytes.</summary>
        public const int MaxOriginTrailBytes = 8192;

        /// <summary>Maximum length of the marketing source string.</summary>
        public const int MktSourceMaxLength = 255;

        /// <summary>
        /// Discovery trail: a JSON array of item objects <c>{l, t, c, x?}</c> where <c>l</c> is
        /// unix milliseconds, <c>t</c> a trail-type letter and <c>c</c> a free-form source champ
        /// string; stored verbatim as the private room's <c>origin_trail</c>.
        /// </summary>
        [JsonProperty("origin_trail", Order = 1)]
        public JArray? OriginTrail { get; set; }

        /// <summary>
        /// UTM string collected from the client's <c>visitorInfo.utmString</c>; stored verbatim in
        /// the private room's <c>mkt_source</c>, parsed on delivery.
        /// </summary>
        [JsonProperty("mkt_source", Order = 2)]
        public string? MktSource { get; set; }
    }
}
