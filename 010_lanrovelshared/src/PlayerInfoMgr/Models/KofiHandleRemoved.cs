using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Response of <c>POST /player_info/{userUid}/kofi-handle/remove</c> — whether a stored
    /// handle was removed (a handle that was never posted removes nothing).
    /// </summary>
    public class KofiHandleRemoved
    {
        /// <summary>Whether a handle was removed.</summary>
        [JsonProperty("removed", Order = 1)]
        public bool Removed { get; set; }
    }
}
