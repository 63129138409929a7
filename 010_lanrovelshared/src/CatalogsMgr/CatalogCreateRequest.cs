using Newtonsoft.Json;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// Request to create a new catalog entry with a server-generated UID.
    /// </summary>
    /// <typeparam name="T">The catalog entry type to create.</typeparam>
    public class CatalogCreateRequest<T> where T : ICatalogEntry {
        /// <summary>
        /// Both the uid prefix and the preset uid are optional.
        /// </summary>
        [JsonProperty("uid_prefix", Order = 1)]
        public string? UidPrefix { get; set; }

        [JsonProperty("preset_uid", Order = 2)]
        public string? PresetUid { get; set; }

        [JsonProperty("entry", Order = 3)]
        public T Entry { get; set; }
    }
}
