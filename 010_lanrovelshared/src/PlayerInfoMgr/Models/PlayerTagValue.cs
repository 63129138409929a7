using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Response of <c>GET /player_info/{userUid}/{tagType}:{tagId}/tag_value</c> — the
    /// carve-out's bare value shape: one JSON string, no envelope, so the body
    /// keeps its address's receiver addressing end to end. For a tag that does
    /// not exist (or the anonymous reader) the body is the JSON string
    /// <c>"null"</c> — a tag never holds that value — and the status is 200 or
    /// 401 respectively, never 404.
    /// </summary>
    public class PlayerTagValue
    {
        /// <summary>The tag's value; <c>null</c> when the tag does not exist.</summary>
        [JsonProperty("tag_value", Order = 1)]
        public string? TagValue { get; set; }
    }
}
