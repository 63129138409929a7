using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Request and response body for the Ko-fi handle "room" of the channel-19
    /// info base:
    /// <c>POST/PUT  /player_info/{userUid}/kofi-handle</c>,
    /// <c>GET       /player_info/{userUid}/kofi-handle</c>,
    /// and <c>POST /player_info/{userUid}/kofi-handle/remove</c>
    /// (the placeholder record of a never-posted-on handle).
    /// </summary>
    public class KofiHandle
    {
        /// <summary>Longest accepted handle. Ko-fi page names are short; this bounds the field.</summary>
        public const int MaxLength = 64;

        /// <summary>Ko-fi handle of the user, as written and shown back.</summary>
        [JsonProperty("kofi_handle", Order = 1)]
        public string Handle { get; set; } = "";
    }
}
