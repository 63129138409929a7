using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using lanrovel.client.CatalogsMgr;


namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Centralized library data management system that provides unified request handling,
    /// disk caching, and memory management for library operations.
    /// </summary>
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        #region State Logging Methods

        /// <summary>
        /// Gets the catalog type registered for a folder in a catalog.
        /// </summary>
        /// <returns>Catalog type, or null if the lookup failed</returns>
        public async Task<string?> GetCatalogTypeForFolderAsync(string folderId, string catalogUid)
        {
            try
            {
                // Any exception from the library manager is logged and turned into null, so
                // callers cannot tell a failed lookup from a folder that has no type.
                return await m_LibraryManager.GetCatalogTypeForFolderAsync(folderId, catalogUid).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] GetCatalogTypeForFolderAsync failed for '{folderId}' in '{catalogUid}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Synchronous variant: gets the catalog type from the catalog headers.
        /// </summary>
        /// <returns>Catalog type, or null if unavailable</returns>
        public string? TryGetCatalogTypeFromHeaders(string catalogUid)
        {
            // Null or empty UIDs return null without consulting the headers, and any exception
            // from the header lookup is swallowed and also returns null.
            if (string.IsNullOrEmpty(catalogUid))
            {
                return null;
            }

            try
            {
                return GetCatalogTypeFromHeaders(catalogUid);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks whether the current user has write access in the catalog.
        /// </summary>
        /// <returns>Boolean Status</returns>
        public async Task<bool> HasWriteAccessInCatalog(string catalogUid)
        {
            try
            {
                // On failure this reports no write access, so an error always denies the write
                // path rather than allowing it.
                return await m_LibraryManager.HasWriteAccessInCatalog(catalogUid).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] HasWriteAccessInCatalog failed for '{catalogUid}': {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// Gets the request manager detailed status for cache state inspection.
        /// </summary>
        /// <returns>Request manager status string</returns>
        public string GetDetailedRequestStatus()
        {
            return m_RequestManager.GetDetailedStatus();
        }

        /// <summary>
        /// Gets loaded manifest data for state logging purposes.
        /// </summary>
        /// <returns>Copy of loaded manifest data</returns>
        public Dictionary<string, ProjectManifestData> GetLoadedManifests()
        {
            lock (m_StateLock)
            {
                // Callers get a shallow copy under the state lock, so they can enumerate it
                // without holding the lock. The manifest objects themselves are still shared.
                return new Dictionary<string, ProjectManifestData>(m_LoadedManifests);
            }
        }

        /// <summary>
        /// Gets visual asset queues for state logging purposes.
        /// </summary>
        /// <returns>Copy of visual asset queues with paths only (excluding metadata for logging simplicity)</returns>
        public Dictionary<string, List<string>> GetVisualAssetQueues()
        {
            lock (m_StateLock)
            {
                Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
                foreach (var kvp in m_VisualAssetQueues)
                {
                    // Only asset paths are copied, so the result holds no reference to the queued
                    // asset entries.
                    result[kvp.Key] = kvp.Value.Select(asset => asset.AssetPath).ToList();
                }
                return result;
            }
        }

        /// <summary>
        /// Gets visible asset paths for state logging purposes.
        /// </summary>
        /// <returns>Copy of visible asset paths</returns>
        public HashSet<string> GetVisibleAssetPaths()
        {
            lock (m_StateLock)
            {
                return new HashSet<string>(m_VisibleAssetPaths);
            }
        }

        /// <summary>
        /// Gets disk cache entries for state logging purposes.
        /// </summary>
        /// <returns>Copy of disk cache entries</returns>
        private Dictionary<string, string> GetDiskCacheEntries()
        {
            // Only the concrete DiskCacheManager exposes its entries. Any other storage
            // implementation yields an empty map.
            if (m_DiskCacheManager is DiskCacheManager concreteCacheManager)
            {
                return concreteCacheManager.GetCacheEntries();
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets user action log for state logging purposes.
        /// </summary>
        /// <returns>Copy of user action log entries</returns>
        public List<string> GetUserActionLog()
        {
            lock (m_StateLock)
            {
                return new List<string>(m_UserActionLog);
            }
        }



        #endregion
        #region Adapter Methods for IntegratedCoordinatorSystem

        /// <summary>
        /// Gets nodes that need refresh for StateLogger.
        /// DEPRECATED: DataTree system has been replaced with unified cache.
        /// </summary>
        /// <returns>Empty list (DataTree no longer exists)</returns>
        [System.Obsolete("DataTree system has been replaced with unified cache - use GetAddressBasedMemoryCacheEntries() instead")]
        public List<LibraryDataNode> GetNodesNeedingRefresh()
        {
            return new List<LibraryDataNode>();
        }

        /// <summary>
        /// Gets memory cache entries for StateLogger.
        /// </summary>
        /// <returns>Empty dictionary (DataTree no longer exists)</returns>
        [System.Obsolete("Use GetAddressBasedMemoryCacheEntries() instead")]
        public Dictionary<LibraryRequestKey, object> GetMemoryCacheEntries()
        {
            // The lock is kept, but the result is always a new empty dictionary.
            lock (m_CallbackLock)
            {
                return new Dictionary<LibraryRequestKey, object>();
            }
        }

        /// <summary>
        /// Gets address-based memory cache entries for state logging purposes.
        /// </summary>
        /// <returns>Copy of address-based memory cache entries (keyed by address string)</returns>
        private Dictionary<string, object> GetAddressBasedMemoryCacheEntries()
        {
            lock (m_CallbackLock)
            {
                // This is a shallow copy. Cached values are shared with the live cache.
                return new Dictionary<string, object>(m_MemoryCache);
            }
        }

        /// <summary>
        /// Gets memory cache statistics for StateLogger.
        /// </summary>
        /// <returns>Memory cache statistics</returns>
        private MemoryCacheStatistics GetMemoryCacheStatistics()
        {
            lock (m_CallbackLock)
            {
                MemoryCacheStatistics stats = new MemoryCacheStatistics();
                stats.TotalEntries = m_MemoryCache.Count;

                foreach (KeyValuePair<string, object> entry in m_MemoryCache)
                {
                    long entrySize = 0;
                    // The size is estimated: byte arrays count their length, strings count their
                    // UTF-8 byte count, and any other non-null value counts as 1024 bytes. A
                    // 10-character ASCII string and a 10-byte array each add 10.
                    if (entry.Value is byte[] bytes)
                    {
                        entrySize = bytes.Length;
                    }
                    else if (entry.Value is string str)
                    {
                        entrySize = System.Text.Encoding.UTF8.GetByteCount(str);
                    }
                    else if (entry.Value != null)
                    {
                        entrySize = 1024; // Rough estimate for other objects
                    }

                    stats.TotalMemoryUsage += entrySize;
                }

                return stats;
            }
        }

        /// <summary>
        /// Forces refresh of a memory cache entry.
        /// </summary>
        /// <param name="key">Cache key to refresh</param>
        /// <returns>True if successful</returns>
        private async Task<bool> ForceRefreshMemoryCacheEntry(LibraryRequestKey key)
        {
            // A key with no MD5 is refused without touching either cache.
            if (string.IsNullOrEmpty(key.MD5))
            {
                return false;
            }

            try
            {
                // Remove from memory cache (with proper disposal)
                lock (m_CallbackLock)
                {
                    // Removal happens under m_CallbackLock, which guards the memory cache
                    // everywhere in this class.
                    RemoveFromMemoryCache(key);
                }

                // Remove from disk cache to force refetch
                await m_DiskCacheManager.RemoveAsync(key);

                // Trigger fresh fetch for active subscriptions to process callbacks
                TriggerFreshRequestsForActiveSubscriptions(key.Type, key.CatalogUid, key.AssetPath);

                // True means the memory and disk entries were dropped and refreshes were
                // scheduled. It does not mean new content has arrived.
                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error force refreshing cache entry {key}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Trigger fresh requests for active subscriptions after MD5 changes.
        /// This ensures active subscribers receive updated content and process their callbacks.
        /// </summary>
        /// <param name="requestType">Type of data that was updated</param>
        /// <param name="catalogUid">Catalog where data was updated</param>
        /// <param name="assetPath">Asset path that was updated</param>
        public void TriggerFreshRequestsForActiveSubscriptions(RequestType requestType, string catalogUid = "", string assetPath = "")
        {
            try
            {
                string address = GetCacheAddress(requestType, catalogUid, assetPath);
                
                // Get active subscription IDs for this address
                HashSet<string>? activeSubscriptionIds;
                lock (m_CallbackLock)
                {
                    // The lookup happens under the lock, but the returned set is the live set, and
                    // it is read again below in a separate lock section. A subscriber removed in
                    // between may still be skipped or refreshed depending on timing.
                    m_ActiveSubscriptions.TryGetValue(address, out activeSubscriptionIds);
                }
                
                if (activeSubscriptionIds != null && activeSubscriptionIds.Count > 0)
                {
                    // Find all subscriptions that match this cache key and have active subscribers
                    var subscriptionsToRefresh = new List<(long, string, AssetRequestCallback)>();
                    
                    lock (m_CallbackLock)
                    {
                        // The loop walks over a snapshot copy, so the subscription map can change
                        // during the loop without invalidating the enumeration.
                        foreach (var kvp in m_Subscriptions.ToList())
                        {
                            var (internalKey, subscriberId, originalCallback, originalProjectUid, catalogRefreshCountAtCreation) = kvp.Value;
                            
                            // Check if this subscription matches the updated content
                            if (internalKey.Type == requestType &&
                                string.Equals(internalKey.CatalogUid ?? "", catalogUid ?? "", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(internalKey.AssetPath ?? "", assetPath ?? "", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only refresh if this subscription is still active
                                if (activeSubscriptionIds.Contains(subscriberId))
                                {
                                    // A subscription is refreshed only when its type, catalog and
                                    // path all match (catalog and path ignoring case, null treated
                                    // as empty), and its subscriber is still in the active set for
                                    // that address.
                                    subscriptionsToRefresh.Add((kvp.Key, subscriberId, originalCallback));
                                }
                            }
                        }
                    }
                    
                    // Trigger fresh requests for active subscriptions
                    foreach (var (subscriptionKey, subscriberId, callback) in subscriptionsToRefresh)
                    {
                        // Every matching subscriber gets its own high-priority request for the
                        // same address. Three active subscribers on one asset start three fetches.
                        var cacheKey = LibraryRequestKey.CreateAddressBased(requestType, catalogUid, assetPath);
                        var refreshRequest = new AssetRequest
                        {
                            RequestType = requestType,
                            CatalogUid = catalogUid,
                            AssetPath = assetPath,
                            Priority = RequestPriority.High,
                            RequestTime = DateTime.Now,
                            InternalKey = cacheKey
                        };
                        
                        // Process fresh request (will bypass stale cache and fetch from server)
                        _ = ProcessUnifiedRequestAsync(refreshRequest, cacheKey);
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error triggering fresh requests for {requestType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears all memory cache entries for complete refresh.
        /// CRITICAL: Also clears loaded manifests to prevent stale data on logout/login.
        /// </summary>
        private void ClearAllMemoryCache()
        {
            try
            {
                lock (m_CallbackLock)
                {
                    int cacheEntries = m_MemoryCache.Count;
                    m_MemoryCache.Clear();

                    // SECURITY: Also clear loaded manifests to prevent cross-user contamination
                    m_LoadedManifests.Clear();

                    DLogger.LogWarning(this, $"[LibraryDataManager] 🧹 SECURITY: Cleared {cacheEntries} memory cache entries");
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error clearing memory cache: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Called when user switches between projects.
        /// Performs targeted cleanup for the PREVIOUS catalog only, preserving
        /// cache entries for other catalogs so they display instantly on reopen.
        /// </summary>
        /// <param name="newCatalogUid">Catalog UID of the newly opened project; null/empty is logged and ignored</param>
        public void OnProjectSwitched(string newCatalogUid)
        {
            if (string.IsNullOrEmpty(newCatalogUid))
            {
                DLogger.LogError(this, "[LDM_PROJECT_SWITCH] OnProjectSwitched called with null/empty catalogUid");
                return;
            }

            // The new UID is recorded before the early returns, so even a first open or a reopen
            // of the same catalog updates the tracked current catalog.
            string previousCatalogUid = m_CurrentOpenCatalogUid;
            m_CurrentOpenCatalogUid = newCatalogUid;

            // Nothing to cleanup if this is the first project being opened or same project reopened
            if (string.IsNullOrEmpty(previousCatalogUid) ||
                string.Equals(previousCatalogUid, newCatalogUid, StringComparison.OrdinalIgnoreCase))
            {
                DLogger.Log(this, $"[LDM_PROJECT_SWITCH] Opening catalog '{newCatalogUid}' " +
                    $"(previous='{previousCatalogUid ?? "none"}') - no cleanup needed");
                return;
            }

            int evictedCache = 0;
            int evictedSubs = 0;
            int evictedRequests = 0;

            // Memory cache addresses for a catalog begin with the catalog UID followed by a colon.
            // For catalog "abc" the prefix is "abc:", which keeps entries of a catalog named
            // "abcd" from matching.
            string prefix = previousCatalogUid + ":";

            lock (m_CallbackLock)
            {
                // 1. Evict memory cache entries for the PREVIOUS catalog only
                var keysToRemove = new List<string>();
                // Keys are compared by prefix "previousCatalogUid:" with ordinal case, while
                // subscriptions and requests below match the catalog UID ignoring case. A memory
                // cache key whose catalog part differs only in letter case from the previous UID
                // is therefore kept.
                foreach (var key in m_MemoryCache.Keys)
                {
                    if (key.StartsWith(prefix, StringComparison.Ordinal))
                        keysToRemove.Add(key);
                }
                foreach (var key in keysToRemove)
                    m_MemoryCache.Remove(key);
                evictedCache = keysToRemove.Count;

                // 2. Evict subscriptions for the PREVIOUS catalog only
                var subsToRemove = new List<long>();
                foreach (var kvp in m_Subscriptions)
                {
                    var (internalKey, projectUid, _, _, _) = kvp.Value;
                    if (string.Equals(internalKey.CatalogUid, previousCatalogUid, StringComparison.OrdinalIgnoreCase))
                        subsToRemove.Add(kvp.Key);
                }
                // Each removed subscription is taken off its address's active set, and the set is
                // dropped once it becomes empty. Both indexes then stay consistent with
                // m_Subscriptions, so TriggerFreshRequestsForActiveSubscriptions finds no stale
                // IDs.
                foreach (var subId in subsToRemove)
                {
                    if (m_Subscriptions.TryGetValue(subId, out var record))
                    {
                        string cacheAddress = GetCacheAddress(record.Item1.Type, record.Item1.CatalogUid, record.Item1.AssetPath);
                        if (m_ActiveSubscriptions.TryGetValue(cacheAddress, out HashSet<string>? subs))
                        {
                            subs.Remove(record.Item2);
                            if (subs.Count == 0)
                                m_ActiveSubscriptions.Remove(cacheAddress);
                        }
                        UnindexSubscription(subId, record.Item1.CatalogUid, record.Item1.AssetPath);
                        m_Subscriptions.Remove(subId);
                    }
                }
                evictedSubs = subsToRemove.Count;

                // 3. Evict active requests for the PREVIOUS catalog only
                var requestsToRemove = new List<LibraryRequestKey>();
                foreach (var kvp in m_ActiveRequests)
                {
                    if (string.Equals(kvp.Key.CatalogUid, previousCatalogUid, StringComparison.OrdinalIgnoreCase))
                        requestsToRemove.Add(kvp.Key);
                }
                foreach (var key in requestsToRemove)
                {
                    // The request's cancellation source is disposed before the entry is removed.
                    // Without this, an in-flight fetch for the old catalog would keep its handle
                    // alive with nothing left to reference it.
                    if (m_ActiveRequests.TryGetValue(key, out var req))
                    {
                        DisposeAssetRequestCts(req);
                    }
                    m_ActiveRequests.Remove(key);
                }
                evictedRequests = requestsToRemove.Count;

                // 4. Evict manifest for the PREVIOUS catalog only
                m_LoadedManifests.Remove(previousCatalogUid);

                // 5. Clear visual queues and visible paths (UI-level state, not per-catalog)
                m_VisualAssetQueues.Clear();
                // Visual queues and visible paths are UI state for whatever is on screen, so they
                // are cleared in full on every real switch, whatever catalog they belong to.
                m_VisibleAssetPaths.Clear();
            }

            DLogger.Log(this, $"[LDM_PROJECT_SWITCH] Switched from '{previousCatalogUid}' to '{newCatalogUid}' - " +
                $"evicted cache={evictedCache}, subs={evictedSubs}, requests={evictedRequests}");
        }

        /// <summary>
        /// Completely clears all user-specific data structures for security.
        /// Called during cross-user logout to ensure zero data persistence.
        /// </summary>
        public void ClearAllUserData()
        {
            try
            {
                DLogger.Log(this, "[LibraryDataManager] SECURITY: Clearing ALL user-specific data structures");

                // Everything guarded by m_CallbackLock is cleared in one lock section, so no other
                // thread sees a partly cleared mix of cache, manifests, requests and
                // subscriptions.
                lock (m_CallbackLock)
                {
                    // Clear memory cache
                    int memoryCacheCount = m_MemoryCache.Count;
                    m_MemoryCache.Clear();

                    // Clear all manifest data - no file system exposure
                    int manifestsCount = m_LoadedManifests.Count;
                    m_LoadedManifests.Clear();

                    // Clear visual asset queues
                    int visualQueuesCount = m_VisualAssetQueues.Count;
                    m_VisualAssetQueues.Clear();

                    // Clear visible asset paths
                    int visiblePathsCount = m_VisibleAssetPaths.Count;
                    m_VisibleAssetPaths.Clear();

                    // Cancel all active requests
                    int activeRequestsCount = m_ActiveRequests.Count;
                    // Cancellation sources are disposed before the map is cleared, because after
                    // Clear nothing references them any longer.
                    foreach (var request in m_ActiveRequests.Values)
                    {
                        DisposeAssetRequestCts(request);
                    }
                    m_ActiveRequests.Clear();

                    // Clear subscription tracking
                    int subscriptionsCount = m_ActiveSubscriptions.Count;
                    m_ActiveSubscriptions.Clear();

                    // Clear callback subscriptions
                    int callbackSubscriptionsCount = m_Subscriptions.Count;
                    m_Subscriptions.Clear();
                    m_SubscriptionsByAsset.Clear();
                    m_RecentlyCancelledSubs.Clear();

                    // Clear new catalog type registry
                    int newCatalogTypeCount = m_NewCatalogTypeRegistry.Count;
                    m_NewCatalogTypeRegistry.Clear();

                    DLogger.Log(this, $"[LibraryDataManager] SECURITY CLEARED:");
                    DLogger.Log(this, $"[LibraryDataManager]   Memory Cache: {memoryCacheCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   Loaded Manifests: {manifestsCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   Visual Asset Queues: {visualQueuesCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   Visible Asset Paths: {visiblePathsCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   Active Requests: {activeRequestsCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   Active Subscriptions: {subscriptionsCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   Subscriptions: {callbackSubscriptionsCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   New Catalog Registry: {newCatalogTypeCount} entries");
                }

                // Reset per-user catalog tracking so OnProjectSwitched starts fresh on next login
                m_CurrentOpenCatalogUid = null;

                // Clear per-instance save-concurrency state (tombstones are
                // per-user catalog tombstones and must not carry across user sessions)
                int tombstonesCount = m_Tombstones.Count;
                // Tombstones, save locks and save limiters are cleared outside both locks, so this
                // code itself does not coordinate them with an in-progress save.
                m_Tombstones.Clear();
                m_PathSaveLocks.Clear();
                m_CatalogSaveLimiters.Clear();

                lock (m_StateLock)
                {
                    // Clear user action log
                    int userActionLogCount = m_UserActionLog.Count;
                    m_UserActionLog.Clear();
                    // The sequence number is reset together with the action log, so numbering
                    // starts over for the next user.
                    m_LogSequenceNumber = 0;
                    DLogger.Log(this, $"[LibraryDataManager]   Tombstones: {tombstonesCount} entries");
                    DLogger.Log(this, $"[LibraryDataManager]   User Action Log: {userActionLogCount} entries");
                }

                // Clear cached AssetsApis so they are re-acquired from the new CatalogSystem on next login.
                m_CachedAssetsApi = null;
                m_CachedImageCollectionAssetsApi = null;

                // SECURITY: Immediately clear request manager queues (no timeout needed)
                if (m_RequestManager != null)
                {
                    m_RequestManager.ClearAllRequests();
                    DLogger.Log(this, "[LibraryDataManager]   Request Manager: All requests cleared");
                }

                DLogger.Log(this, "[LibraryDataManager] SECURITY: All user-specific data structures cleared");
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error clearing all user data: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates cache context and clears stale cache if user/server context changed.
        /// This ensures cached data from previous users is never returned.
        /// </summary>
        private async Task ValidateCacheContextAsync()
        {
            try
            {
                // Get current user and server context
                string currentUserUid = GetCurrentUserUid();
                string currentServerUrl = GetCurrentServerUrl();
                // The data version is fixed at 1, so in the shown code only a change of user or
                // server can trigger the context clear.
                int currentDataVersion = 1;

                // Check if disk cache context needs update
                if (m_DiskCacheManager.NeedsCacheContextUpdate(currentUserUid, currentServerUrl, currentDataVersion))
                {
                    DLogger.LogWarning(this, "[LibraryDataManager] SECURITY: Cache context changed - clearing both disk and memory caches");
                    DLogger.LogWarning(this, $"[LibraryDataManager]   New context: User='{currentUserUid}', Server='{currentServerUrl}'");

                    // Clear memory cache and loaded manifests
                    ClearAllMemoryCache();

                    // Clear cached AssetsApis - they're tied to the old catalog system
                    m_CachedAssetsApi = null;
                    m_CachedImageCollectionAssetsApi = null;
                    DLogger.LogWarning(this, "[LibraryDataManager] SECURITY: Cleared cached AssetsApis (will re-acquire from CatalogSystem)");
                }

                // Validate/update disk cache context
                await m_DiskCacheManager.EnsureCacheContextAsync(currentUserUid, currentServerUrl, currentDataVersion);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ValidateCacheContextAsync failed: {ex.Message}");
                // If context validation fails, clear memory cache as a safety measure
                DLogger.LogWarning(this, "[LibraryDataManager] Context validation failed - clearing memory cache as safety measure");
                // When validation fails, memory is cleared anyway, so no data from a previous
                // context is served while the context is unknown.
                ClearAllMemoryCache();
            }
        }

        /// <summary>
        /// Handles login context changes to ensure cache security.
        /// Should be called explicitly when user logs in to trigger cache context validation.
        /// </summary>
        /// <param name="userUid">New user UID</param>
        /// <param name="serverUrl">New server URL</param>
        public async Task OnLoginContextChanged(string userUid, string serverUrl)
        {
            try
            {
                // The userUid and serverUrl parameters are not used here. The context is read
                // again from the library manager.
                await ValidateCacheContextAsync();
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] OnLoginContextChanged failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets current user UID via the library manager service.
        /// </summary>
        /// <returns>Current user UID or empty if not available</returns>
        private string GetCurrentUserUid()
        {
            try
            {
                string? userUid = m_LibraryManager?.CurrentUserUid;
                // An empty or null UID falls through to the empty-string result, the same as when
                // an exception is thrown.
                if (!string.IsNullOrEmpty(userUid)) return userUid;
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] Error getting current user UID: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets current server URL via the library manager service.
        /// </summary>
        /// <returns>Current server URL or empty if not available</returns>
        private string GetCurrentServerUrl()
        {
            try
            {
                string? serverUrl = m_LibraryManager?.CurrentServerUrl;
                if (!string.IsNullOrEmpty(serverUrl)) return serverUrl;
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] Error getting current server URL: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Clears memory cache only (for login context changes).
        /// </summary>
        private void ClearMemoryCache()
        {
            lock (m_CallbackLock)
            {
                int memoryCacheCount = m_MemoryCache.Count;
                m_MemoryCache.Clear();
            }
        }
        
        /// <summary>
        /// Gets the disk cache manager instance for state logging purposes.
        /// </summary>
        /// <returns>Disk cache manager instance</returns>
        private ICacheStorage GetDiskCacheManager()
        {
            return m_DiskCacheManager;
        }


        #region Folder Manifest Management
        /// <summary>
        /// Apply an updated folder manifest so the cached state matches the saved manifest.
        /// </summary>
        /// <param name="catalogUid">Catalog identifier</param>
        /// <param name="manifest">Manifest object to cache</param>
        public void ApplyUpdatedFolderManifest(string catalogUid, LibraryFolderManifest manifest)
        {
            // Re-route through UpdateAsset so manifest save + in-memory cache update + subscriber fan-out
            // all happen in one place. Callers that need the guarantee should await UpdateAsset directly.
            // This sync wrapper is fire-and-forget.
            _ = UpdateAsset<LibraryFolderManifest>(catalogUid, FOLDERS_MANIFEST_FILENAME, manifest, true).ConfigureAwait(false);
        }
        #endregion
    }
}
