using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Response of <c>POST /player_info/{userUid}/tag/remove</c> — whether a
    /// stored tag was removed (a tag that did not exist removes nothing).
    /// </summary>
    public class PlayerTagRemoved
    {
        /// <summary>Whether a tag was removed.</summary>
        [JsonProperty("removed", Order = 1)]
        public bool Removed { get; set; }
    }
}
