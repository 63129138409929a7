using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr
{
    /// <summary>
    /// Wire envelope for a snapshot publish request: a name and comments for the snapshot
    /// being created.
    /// </summary>
    public class CatalogSnapshotRequest
    {
        /// <summary>
        /// Name and Comments default to empty strings, never null.
        /// </summary>
        [JsonProperty("name", Order = 1)]
        public string Name { get; set; } = "";

        [JsonProperty("comments", Order = 2)]
        public string Comments { get; set; } = "";
    }

}
