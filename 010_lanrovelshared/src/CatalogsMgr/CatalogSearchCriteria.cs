using Newtonsoft.Json;
using System;
using System.Linq;
using System.Linq.Expressions;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer;

namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// Base class for catalog search criteria.
    /// </summary>
    public class CatalogSearchCriteria {
        [JsonProperty("name", Order = 1)]
        public string? Name { get; set; }

        [JsonProperty("description", Order = 2)]
        public string? Description { get; set; }

        [JsonProperty("entry_status", Order = 3)]
        public string? EntryStatus { get; set; }

        /// <summary>
        /// Page size defaults to 20, and nothing here caps it.
        /// </summary>
        [JsonProperty("page_size", Order = 4)]
        public int PageSize { get; set; } = 20;

        [JsonProperty("cursor", Order = 5)]
        public string? Cursor { get; set; }

        [JsonProperty("sort_by", Order = 6)]
        public string SortBy { get; set; } = "name";

        [JsonProperty("sort_direction", Order = 7)]
        public string SortDirection { get; set; } = "asc";

        // "test-only" keeps only test entries; "both" keeps all; anything else, null included,
        // hides test entries.
        [JsonProperty("filter_test", Order = 8)]
        public string? FilterTest { get; set; }

        /// <summary>
        /// Adds search criteria to the query. Override in derived classes to add additional criteria.
        /// </summary>
        /// <typeparam name="TModel">The entity type being queried.</typeparam>
        /// <param name="query">The queryable to filter.</param>
        /// <returns>The filtered queryable.</returns>
        public virtual IQueryable<TModel> AddSearchCriteria<TModel>(IQueryable<TModel> query)
            where TModel : class, ICatalogEntry {
            if (!string.IsNullOrWhiteSpace(Name)) {
                // Name and description match as substrings. Whether the match ignores case depends
                // on the query provider.
                query = query.Where(e => e.Name.Contains(Name));
            }
            if (!string.IsNullOrWhiteSpace(Description)) {
                query = query.Where(e => e.Description.Contains(Description));
            }

            // A blank EntryStatus filters to "active", never to all statuses. "created+active" is
            // the only value that combines two statuses.
            string status = string.IsNullOrWhiteSpace(EntryStatus) ? "active" : EntryStatus;
            if (status == "created+active") {
                query = query.Where(e => e.EntryStatus == "created" || e.EntryStatus == "active");
            } else {
                query = query.Where(e => e.EntryStatus == status);
            }

            // Comparing with != true also keeps entries whose TestEntry is null.
            if (FilterTest == "test-only") {
                query = query.Where(e => e.TestEntry == true);
            } else if (FilterTest != "both") {
                query = query.Where(e => e.TestEntry != true);
            }

            return query;
        }
    }
}
