using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// AppData catalog search criteria with data_type filter.
    /// </summary>
    public class AppDataSearchCriteria : CatalogSearchCriteria {
        /// <summary>
        /// Order 9 puts this field after the eight base criteria.
        /// </summary>
        [JsonProperty("data_type", Order = 9)]
        public string? DataType { get; set; }
    }
}
