using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Request body of <c>POST /player_info/{userUid}/tag</c> — the write path
    /// only: the tag name travels in the body, carrying its own charset and
    /// length rules, while the address's own components stay within the
    /// address alphabet. The reads are addressable GETs —
    /// <c>GET /player_info/{userUid}/{tagType}:{tagId}/tag_value</c> and
    /// <c>GET /player_info/{userUid}/tags</c>.
    /// </summary>
    public class PlayerTagRequest
    {
        /// <summary>The tag type; server-validated.</summary>
        [JsonProperty("tag_type", Order = 1)]
        public string? TagType { get; set; }

        /// <summary>
        /// These are nullable, so an omitted field deserializes to null, distinct from an empty
        /// string. The PlayerTag constants hold the length bounds.
        /// </summary>
        [JsonProperty("tag_id", Order = 2)]
        public string? TagId { get; set; }

        [JsonProperty("tag_value", Order = 3)]
        public string? TagValue { get; set; }
    }
}
