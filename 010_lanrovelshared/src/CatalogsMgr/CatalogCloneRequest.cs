using Newtonsoft.Json;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// Request to clone a catalog entry with a new UID and optionally change ownership.
    /// </summary>
    /// <typeparam name="T">The catalog entry type to clone.</typeparam>
    public class CatalogCloneRequest<T> where T : ICatalogEntry {
        /// <summary>
        /// Entry has no default, so it is null until set.
        /// </summary>
        [JsonProperty("entry", Order = 1)]
        public T Entry { get; set; }

        /// <summary>
        /// When the new owner uid and username are null, no change of owner is requested.
        /// </summary>
        [JsonProperty("new_owner_uid", Order = 2)]
        public string? NewOwnerUid { get; set; }

        [JsonProperty("new_owner_username", Order = 3)]
        public string? NewOwnerUsername { get; set; }

    }
}
