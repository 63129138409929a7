using System;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Configuration settings for library loading behavior, performance tuning, and cache management.
    /// </summary>
    [System.Serializable]
    public class LibraryLoadingConfig
    {
        #region Page Sizes & Loading

        /// <summary>
        /// Number of items to load per page for catalog headers.
        /// Higher values reduce round trips but increase initial load time.
        /// </summary>
        public int CatalogHeaderPageSize = 50;

        /// <summary>
        /// Number of items to load per page for folder contents.
        /// Should be smaller than catalog headers for responsiveness.
        /// </summary>
        public int FolderContentsPageSize = 16;

        /// <summary>
        /// Number of search results to load per page.
        /// Balanced between relevance and performance.
        /// </summary>
        public int SearchResultsPageSize = 20;

        /// <summary>
        /// Number of item details to load in batch requests.
        /// Used for async metadata loading.
        /// </summary>
        public int ItemDetailsPageSize = 5;

        #endregion

        #region Request Concurrency & Limits

        /// <summary>
        /// Maximum number of concurrent requests across all priorities.
        /// Lower values reduce bandwidth usage, higher values improve responsiveness.
        /// </summary>
        public int MaxConcurrentRequests = 8;

        /// <summary>
        /// Maximum number of high priority requests that can run simultaneously.
        /// </summary>
        public int MaxHighPriorityRequests = 4;

        /// <summary>
        /// Number of pages ahead to prefetch for smooth scrolling.
        /// Higher values use more bandwidth but provide smoother experience.
        /// </summary>
        public int PrefetchDistance = 5;

        /// <summary>
        /// Enable background prefetching.
        /// Improves user experience but uses additional bandwidth.
        /// </summary>
        public bool EnableBackgroundPrefetch = true;

        #endregion

        #region Cache Configuration

        /// <summary>
        /// Cache expiry time for catalog header data (minutes).
        /// Catalog information changes infrequently.
        /// </summary>
        public float CatalogHeaderCacheMinutes = 10f;

        /// <summary>
        /// Cache expiry time for folder contents (minutes).
        /// Folder contents change more frequently due to user actions.
        /// </summary>
        public float FolderContentsCacheMinutes = 5f;

        /// <summary>
        /// Cache expiry time for individual item details (minutes).
        /// Item details are relatively stable once loaded.
        /// </summary>
        public float ItemDetailsCacheMinutes = 15f;

        /// <summary>
        /// Cache expiry time for search results (minutes).
        /// Search results should be fresh but can be cached briefly.
        /// </summary>
        public float SearchResultsCacheMinutes = 3f;

        #endregion

        #region Request Timeouts (in seconds)

        /// <summary>
        /// Timeout for critical and high priority requests.
        /// </summary>
        public int CriticalRequestTimeoutSeconds = 15;

        /// <summary>
        /// Timeout for medium priority requests.
        /// </summary>
        public int NormalRequestTimeoutSeconds = 30;

        /// <summary>
        /// Timeout for low priority requests (background prefetch).
        /// </summary>
        public int BackgroundRequestTimeoutSeconds = 60;

        #endregion

        #region Properties (Computed from config values)

        /// <summary>
        /// Cache expiry for catalog headers as TimeSpan.
        /// </summary>
        public TimeSpan CatalogHeaderCacheExpiry => TimeSpan.FromMinutes(CatalogHeaderCacheMinutes);

        /// <summary>
        /// Cache expiry for folder contents as TimeSpan.
        /// </summary>
        public TimeSpan FolderContentsCacheExpiry => TimeSpan.FromMinutes(FolderContentsCacheMinutes);

        /// <summary>
        /// Cache expiry for item details as TimeSpan.
        /// </summary>
        public TimeSpan ItemDetailsCacheExpiry => TimeSpan.FromMinutes(ItemDetailsCacheMinutes);

        /// <summary>
        /// Cache expiry for search results as TimeSpan.
        /// </summary>
        public TimeSpan SearchResultsCacheExpiry => TimeSpan.FromMinutes(SearchResultsCacheMinutes);

        /// <summary>
        /// Timeout for critical requests as TimeSpan.
        /// </summary>
        public TimeSpan CriticalRequestTimeout => TimeSpan.FromSeconds(CriticalRequestTimeoutSeconds);

        /// <summary>
        /// Timeout for medium priority requests as TimeSpan.
        /// </summary>
        public TimeSpan NormalRequestTimeout => TimeSpan.FromSeconds(NormalRequestTimeoutSeconds);

        /// <summary>
        /// Timeout for low priority requests as TimeSpan.
        /// </summary>
        public TimeSpan BackgroundRequestTimeout => TimeSpan.FromSeconds(BackgroundRequestTimeoutSeconds);

        #endregion

        #region Cache Folder Override

        /// <summary>
        /// Optional physical path to use as the root for the library cache.
        /// </summary>
        public string CacheRootOverride = null;

        #endregion

        #region Methods

        /// <summary>
        /// Get appropriate timeout for request priority.
        /// </summary>
        public TimeSpan GetTimeoutForPriority(RequestPriority priority)
        {
            switch (priority)
            {
                case RequestPriority.Critical:
                    return CriticalRequestTimeout;
                case RequestPriority.High:
                    // High and Critical share the 15 s default timeout, which is 10 s in the fast
                    // preset and 30 s in the slow one.
                    return CriticalRequestTimeout; // Critical and high priority both get critical timeout
                case RequestPriority.Medium:
                    return NormalRequestTimeout;
                case RequestPriority.Low:
                    return BackgroundRequestTimeout;
                case RequestPriority.Background:
                    return BackgroundRequestTimeout;
                // An unknown priority value gets the medium timeout.
                default:
                    return NormalRequestTimeout;
            }
        }

        /// <summary>
        /// Get cache expiry for a specific data type.
        /// </summary>
        public TimeSpan GetCacheExpiryForDataType(string dataType)
        {
            // A null dataType throws a NullReferenceException here. Matching ignores case, so
            // "Folder" and "FOLDERS" both resolve to folder contents.
            switch (dataType.ToLowerInvariant())
            {
                case "catalog":
                case "catalogs":
                    return CatalogHeaderCacheExpiry;
                case "folders":
                case "folder":
                    return FolderContentsCacheExpiry;
                case "item":
                case "items":
                    return ItemDetailsCacheExpiry;
                case "search":
                    return SearchResultsCacheExpiry;
                default:
                    // Any unknown data type uses the folder-contents expiry, which is 5 minutes by
                    // default.
                    return FolderContentsCacheExpiry; // Default fallback
            }
        }

        /// <summary>
        /// Create a configuration optimized for slow network connections.
        /// </summary>
        public static LibraryLoadingConfig CreateForSlowConnection()
        {
            // This preset leaves the cache expiry fields and ItemDetailsPageSize at their
            // defaults.
            return new LibraryLoadingConfig
            {
                CatalogHeaderPageSize = 25,
                FolderContentsPageSize = 8,
                SearchResultsPageSize = 10,
                MaxConcurrentRequests = 2,
                MaxHighPriorityRequests = 1,
                PrefetchDistance = 3,
                EnableBackgroundPrefetch = false,
                CriticalRequestTimeoutSeconds = 30,
                NormalRequestTimeoutSeconds = 60,
                BackgroundRequestTimeoutSeconds = 120
            };
        }

        /// <summary>
        /// Create a configuration optimized for fast network connections.
        /// </summary>
        public static LibraryLoadingConfig CreateForFastConnection()
        {
            return new LibraryLoadingConfig
            {
                CatalogHeaderPageSize = 100,
                FolderContentsPageSize = 32,
                SearchResultsPageSize = 40,
                MaxConcurrentRequests = 10,
                MaxHighPriorityRequests = 6,
                PrefetchDistance = 10,
                EnableBackgroundPrefetch = true,
                CriticalRequestTimeoutSeconds = 10,
                NormalRequestTimeoutSeconds = 20,
                BackgroundRequestTimeoutSeconds = 40
            };
        }

        /// <summary>
        /// Create default configuration suitable for most scenarios.
        /// </summary>
        public static LibraryLoadingConfig CreateDefault()
        {
            return new LibraryLoadingConfig();
        }

        /// <summary>
        /// Validate configuration values and log warnings for invalid settings.
        /// </summary>
        public void Validate()
        {
            // These checks only log warnings and change nothing. Only the last check adjusts a
            // value.
            if (MaxConcurrentRequests > 12)
            {
                DLogger.LogWarning(this, $"[LibraryLoadingConfig] MaxConcurrentRequests ({MaxConcurrentRequests}) is quite high and may overwhelm the server");
            }

            if (FolderContentsPageSize > 50)
            {
                DLogger.LogWarning(this, $"[LibraryLoadingConfig] FolderContentsPageSize ({FolderContentsPageSize}) is large and may cause slow loading");
            }

            if (PrefetchDistance > 15)
            {
                DLogger.LogWarning(this, $"[LibraryLoadingConfig] PrefetchDistance ({PrefetchDistance}) is large and may cause excessive network traffic");
            }

            // MaxHighPriorityRequests is clamped down to MaxConcurrentRequests. For example, a
            // high-priority limit of 4 against a concurrent limit of 2 becomes 2. No other field
            // is modified.
            if (MaxHighPriorityRequests > MaxConcurrentRequests)
            {
                DLogger.LogError(this, $"[LibraryLoadingConfig] MaxHighPriorityRequests ({MaxHighPriorityRequests}) cannot be greater than MaxConcurrentRequests ({MaxConcurrentRequests})");
                MaxHighPriorityRequests = MaxConcurrentRequests;
            }
        }

        #endregion
    }
}
