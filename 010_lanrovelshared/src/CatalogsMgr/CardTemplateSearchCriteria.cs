using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// CardTemplate catalog search criteria with project_uid filter.
    /// </summary>
    public class CardTemplateSearchCriteria : CatalogSearchCriteria {
        /// <summary>
        /// Order 9 puts this field after the eight base criteria.
        /// </summary>
        [JsonProperty("project_uid", Order = 9)]
        public string? ProjectUid { get; set; }
    }
}
