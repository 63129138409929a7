using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// One (type, id, value) tuple of node 20's <c>tags</c> table: a small open
    /// attribute of the own player. Full row form, always carrying the tag name
    /// — the serving-side DeliveryForm strips fields per slice. The address and
    /// limits rhyme with the notification store: the address is
    /// <c>"$tag/{type}:{id}"</c> on channel 0 and writes dispatch a tag update
    /// to the own player's channel 0 and channel record 0.
    /// </summary>
    public class PlayerTag
    {
        /// <summary>Separator between tag type and tag id in the composed name.</summary>
        public const char Separator = ':';

        /// <summary>Longest accepted tag type.</summary>
        public const int TypeMaxLength = 32;

        /// <summary>Longest accepted tag id.</summary>
        public const int IdMaxLength = 255;

        /// <summary>Longest accepted tag value.</summary>
        public const int ValueMaxLength = 1024;

        /// <summary>The composed name: <c>type + ":" + id</c>, as stored and addressed.</summary>
        public static string Compose(string tagType, string tagId) =>
            tagType + Separator + tagId;

        /// <summary>Uid of the player owning the tag.</summary>
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";

        /// <summary>Composed name — node 20's <c>tag</c> column, the address segment.</summary>
        [JsonProperty("tag", Order = 2)]
        public string Tag { get; set; } = "";

        /// <summary>
        /// TagType and TagId are the two halves of Tag: Compose("amis", "u1") gives "amis:u1". With
        /// TypeMaxLength 32 and IdMaxLength 255, a composed Tag can reach 32 + 1 + 255 = 288
        /// characters.
        /// </summary>
        [JsonProperty("tag_type", Order = 3)]
        public string TagType { get; set; } = "";

        [JsonProperty("tag_id", Order = 4)]
        public string TagId { get; set; } = "";

        /// <summary>
        /// ValueMaxLength (1024) names the bound for this field.
        /// </summary>
        [JsonProperty("tag_value", Order = 5)]
        public string TagValue { get; set; } = "";

        [JsonProperty("created_at", Order = 6)]
        public long CreatedAt { get; set; }

        [JsonProperty("updated_at", Order = 7)]
        public long UpdatedAt { get; set; }
    }
}
