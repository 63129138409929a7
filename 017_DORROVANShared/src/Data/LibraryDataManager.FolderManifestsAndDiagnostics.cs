using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        #region --- System objects ---

        /// <summary>
        /// Shared across all instances of this class, not per instance.
        /// </summary>
        private static int s_InstanceCount = 0;

        #endregion
        #region --- Internal state ---

        /// <summary>
        /// One shared Random for every instance; it is not thread-safe, so concurrent use from
        /// several threads can corrupt its state.
        /// </summary>
        private static readonly Random s_SaveRetryJitter = new Random();

        /// <summary>
        /// Record of a cancelled subscription: the handle, the request that made it, the call site
        /// and the cancellation time. Null request ID and source file are stored as empty strings
        /// so readers need no null checks.
        /// </summary>
        private readonly struct CancelledSubscriptionInfo
        {
            public readonly long Handle;
            public readonly string RequestId;
            public readonly string SourceFile;
            public readonly int SourceLine;
            public readonly DateTime CancelledAtUtc;

            public CancelledSubscriptionInfo(long handle, string requestId, string sourceFile, int sourceLine, DateTime cancelledAtUtc)
            {
                Handle = handle;
                RequestId = requestId ?? "";
                SourceFile = sourceFile ?? "";
                SourceLine = sourceLine;
                CancelledAtUtc = cancelledAtUtc;
            }
        }

        /// <summary>
        /// Shared empty set; callers receiving it must not add to it, or every later reader would
        /// see the added handles.
        /// </summary>
        private static readonly HashSet<long> kEmptyHandleSet = new HashSet<long>();

        #endregion

        #region --- Access control and search ---

        /// <summary>
        /// Make a rule engine readable by everyone
        /// </summary>
        /// <param name="ruleEngineUid">The rule engine UID</param>
        /// <returns>True if the access control was applied</returns>
        public async Task<bool> SetRuleEnginePublicAsync(string ruleEngineUid)
        {
            try
            {
                ICatalogApi<GameEngine> api = m_LibraryManager.GetCatalogApi<GameEngine>("engines");
                // An empty Uid with the "a:" prefix and "ro" level is the spec this method uses to
                // give everyone read access; the Private variants send the same target with
                // "none".
                var spec = new OneAccessControlSpec { TypePrefix = "a:", Uid = string.Empty, AccessLevel = "ro" };
                // Any non-null response counts as success; errors are logged and reported as false
                // instead of thrown.
                return await api.SetAccessControl(ruleEngineUid, spec).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SetRuleEnginePublicAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Remove public access from a rule engine
        /// </summary>
        /// <param name="ruleEngineUid">The rule engine UID</param>
        /// <returns>True if the access control was applied</returns>
        public async Task<bool> SetRuleEnginePrivateAsync(string ruleEngineUid)
        {
            try
            {
                ICatalogApi<GameEngine> api = m_LibraryManager.GetCatalogApi<GameEngine>("engines");
                // Same target as the public call, so this overwrites that grant with no access.
                var spec = new OneAccessControlSpec { TypePrefix = "a:", Uid = string.Empty, AccessLevel = "none" };
                return await api.SetAccessControl(ruleEngineUid, spec).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SetRuleEnginePrivateAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Search the engines catalog
        /// </summary>
        /// <param name="criteria">Search criteria</param>
        /// <returns>Matching game engines, empty list on error</returns>
        public async Task<List<GameEngine>> SearchGameEnginesAsync(GameEngineSearchCriteria criteria)
        {
            try
            {
                var result = await m_LibraryManager.GetCatalogApi<GameEngine>("engines").Search(criteria).ConfigureAwait(false);
                // A null result or null Items gives an empty list, so callers never get null, even
                // on error.
                return result?.Items ?? new List<GameEngine>();
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SearchGameEnginesAsync error: {ex.Message}");
                return new List<GameEngine>();
            }
        }

        /// <summary>
        /// Make a project readable by everyone
        /// </summary>
        /// <param name="projectUid">The project UID</param>
        /// <returns>True if the access control was applied</returns>
        public async Task<bool> SetProjectPublicAsync(string projectUid)
        {
            try
            {
                ICatalogApi<GameProject> api = m_LibraryManager.GetCatalogApi<GameProject>("projects");
                var spec = new OneAccessControlSpec { TypePrefix = "a:", Uid = string.Empty, AccessLevel = "ro" };
                return await api.SetAccessControl(projectUid, spec).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SetProjectPublicAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Remove public access from a project
        /// </summary>
        /// <param name="projectUid">The project UID</param>
        /// <returns>True if the access control was applied</returns>
        public async Task<bool> SetProjectPrivateAsync(string projectUid)
        {
            try
            {
                ICatalogApi<GameProject> api = m_LibraryManager.GetCatalogApi<GameProject>("projects");
                var spec = new OneAccessControlSpec { TypePrefix = "a:", Uid = string.Empty, AccessLevel = "none" };
                return await api.SetAccessControl(projectUid, spec).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SetProjectPrivateAsync error: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region --- Diagnostics ---

        /// <summary>
        /// Snapshot of internal collection sizes with warnings for suspicious growth
        /// </summary>
        public DiagnosticSnapshot GetDiagnostics()
        {
            var snapshot = new DiagnosticSnapshot { SystemName = "LibraryDataManager" };

            // Cache and subscription counts are read under m_CallbackLock and manifest state under
            // m_StateLock, each lock taken in turn, never nested, so this cannot deadlock against
            // code that takes them in either order.
            lock (m_CallbackLock)
            {
                // Thresholds below only add a warning text; counts are always reported.
                MemoryCacheStatistics cacheStats = GetMemoryCacheStatistics();
                snapshot.Entries.Add(new DiagnosticEntry
                {
                    Name = "m_MemoryCache",
                    Count = cacheStats.TotalEntries,
                    EstimatedBytes = cacheStats.TotalMemoryUsage,
                    Warning = cacheStats.TotalEntries > 500 ? $"HIGH: {cacheStats.TotalEntries} entries (unbounded)" : null
                });
                snapshot.Entries.Add(new DiagnosticEntry
                {
                    Name = "m_Subscriptions",
                    Count = m_Subscriptions.Count,
                    Warning = m_Subscriptions.Count > 200 ? $"LEAK? {m_Subscriptions.Count} active subscriptions" : null
                });

                int totalHandles = 0;
                // Sums handles over all assets so the warning can show both the asset count and
                // the total handle count.
                foreach (var entry in m_SubscriptionsByAsset)
                    totalHandles += entry.Value.Count;
                snapshot.Entries.Add(new DiagnosticEntry
                {
                    Name = "m_SubscriptionsByAsset",
                    Count = m_SubscriptionsByAsset.Count,
                    Warning = m_SubscriptionsByAsset.Count > 500 ? $"Large reverse index: {m_SubscriptionsByAsset.Count} assets, {totalHandles} handles" : null
                });
                snapshot.Entries.Add(new DiagnosticEntry
                {
                    Name = "m_ActiveRequests",
                    Count = m_ActiveRequests.Count,
                    Warning = m_ActiveRequests.Count > 20 ? $"Stuck? {m_ActiveRequests.Count} active requests" : null
                });
                snapshot.Entries.Add(new DiagnosticEntry { Name = "m_ActiveSubscriptions", Count = m_ActiveSubscriptions.Count });
            }

            lock (m_StateLock)
            {
                snapshot.Entries.Add(new DiagnosticEntry
                {
                    Name = "m_LoadedManifests",
                    Count = m_LoadedManifests.Count,
                    Warning = m_LoadedManifests.Count > 10 ? $"Accumulating: {m_LoadedManifests.Count} catalogs in memory" : null
                });

                // The queue warning is based on total queued assets across every queue, not on how
                // many queues there are.
                int totalQueuedAssets = 0;
                foreach (var queue in m_VisualAssetQueues)
                    totalQueuedAssets += queue.Value.Count;
                snapshot.Entries.Add(new DiagnosticEntry
                {
                    Name = "m_VisualAssetQueues",
                    Count = m_VisualAssetQueues.Count,
                    Warning = totalQueuedAssets > 1000 ? $"{m_VisualAssetQueues.Count} queues, {totalQueuedAssets} total assets" : null
                });
                snapshot.Entries.Add(new DiagnosticEntry { Name = "m_VisibleAssetPaths", Count = m_VisibleAssetPaths.Count });
                // Marked bounded with a cap of 50, so it needs no growth warning.
                snapshot.Entries.Add(new DiagnosticEntry { Name = "m_UserActionLog", Count = m_UserActionLog.Count, IsBounded = true, MaxSize = 50 });
            }

            // Read outside both locks, so these counts can be slightly out of step with the locked
            // entries above.
            snapshot.Entries.Add(new DiagnosticEntry
            {
                Name = "m_Tombstones",
                Count = m_Tombstones.Count,
                Warning = m_Tombstones.Count > 100 ? $"Lazy cleanup: {m_Tombstones.Count} tombstones" : null
            });
            snapshot.Entries.Add(new DiagnosticEntry { Name = "m_PathSaveLocks", Count = m_PathSaveLocks.Count });
            snapshot.Entries.Add(new DiagnosticEntry { Name = "m_CatalogSaveLimiters", Count = m_CatalogSaveLimiters.Count });
            return snapshot;
        }

        #endregion

        #region --- Public Service Object Methods (for completeness and ease of unit tests) ---

        /// <summary>Debugger-only: clear memory cache</summary>
        public void DebuggerOnly_ClearMemoryCache()
        {
            ClearMemoryCache();
        }

        /// <summary>Debugger-only: Cache entries</summary>
        public Dictionary<string, object> DebuggerOnly_GetAddressBasedMemoryCacheEntries()
        {
            return GetAddressBasedMemoryCacheEntries();
        }

        /// <summary>Debugger-only: Get disk cache manager</summary>
        public ICacheStorage DebuggerOnly_GetDiskCacheManager()
        {
            return GetDiskCacheManager();
        }

        /// <summary>Debugger-only: Get memory cache statistics</summary>
        public MemoryCacheStatistics DebuggerOnly_GetMemoryCacheStatistics()
        {
            return GetMemoryCacheStatistics();
        }

        /// <summary>Debugger-only: Get disk cache entries for inspection</summary>
        public Dictionary<string, string> DebuggerOnly_GetDiskCacheEntries()
        {
            return GetDiskCacheEntries();
        }

        /// <summary>Debugger-only: Force refresh memory cache entry</summary>
        public async Task<bool> DebuggerOnly_ForceRefreshMemoryCacheEntry(LibraryRequestKey key)
        {
            #pragma warning disable LOTGC1030
            return await ForceRefreshMemoryCacheEntry(key);
            #pragma warning restore LOTGC1030
        }

        /// <summary>
        /// Debugger-only: Get the request manager instance (idempotency diagnostics)
        /// </summary>
        /// <returns>The active LibraryRequestManager</returns>
        public LibraryRequestManager DebuggerOnly_GetRequestManager()
        {
            return m_RequestManager;
        }

        /// <summary>
        /// Invalidate a cached manifest entry by catalog UID.
        /// Forces reload from disk / remote on next manifest request.
        /// </summary>
        public void InvalidateManifest(string catalogUid)
        {
            InvalidateLoadedManifest(catalogUid);
        }

        /// <summary>
        /// Manual refresh: Re-fetch specific cache entry
        /// </summary>
        /// <param name="key">The LibraryRequestKey for the cache entry</param>
        /// <returns>True if refresh succeeded</returns>
        public async Task<bool> RefreshCacheEntry(LibraryRequestKey key)
        {
            #pragma warning disable LOTGC1030
            return await ForceRefreshMemoryCacheEntry(key);
            #pragma warning restore LOTGC1030
        }

        /// <summary>
        /// Invalidate cache by path (for widget reset)
        /// </summary>
        /// <param name="path">Path to invalidate</param>
        /// <param name="cascadeToChildren">Whether to invalidate child paths</param>
        /// <returns>True if the cache was invalidated</returns>
        public bool InvalidateCacheByPath(string path, bool cascadeToChildren = false)
        {
            return InvalidateCache(path, cascadeToChildren);
        }

        /// <summary>
        /// Invalidate asset manifest cache for a project
        /// </summary>
        /// <param name="catalogUid">The catalog UID</param>
        public async Task InvalidateAssetManifestCache(string catalogUid)
        {
            #pragma warning disable LOTGC1030
            await InvalidateAssetManifestCacheAsync(catalogUid);
            #pragma warning restore LOTGC1030
        }

        #endregion

        #region --- Folder manifest: serialization operations ---

        /// <summary>
        /// Serialize a LibraryFolderManifest to UTF-8 encoded bytes
        /// </summary>
        /// <param name="manifest">The LibraryFolderManifest to serialize</param>
        /// <param name="prettyPrint">Whether to format JSON with indentation</param>
        /// <returns>UTF-8 encoded bytes of the serialized LibraryFolderManifest, null on error</returns>
        public byte[] SerializeFolderManifest(LibraryFolderManifest manifest, bool prettyPrint = true)
        {
            if (manifest == null)
            {
                DLogger.LogError(this, "[LibraryDataManager] Cannot serialize null LibraryFolderManifest");
                return null;
            }

            try
            {
                // Pretty printing is on by default, so saved files are indented unless the caller
                // asks otherwise.
                string json = m_JsonSerializer.Serialize(manifest, prettyPrint);
                return System.Text.Encoding.UTF8.GetBytes(json);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Failed to serialize LibraryFolderManifest: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Deserialize UTF-8 encoded bytes back to a LibraryFolderManifest
        /// </summary>
        /// <param name="bytes">UTF-8 encoded JSON bytes</param>
        /// <returns>Deserialized LibraryFolderManifest, or null on error</returns>
        public LibraryFolderManifest DeserializeFolderManifest(byte[] bytes)
        {
            // Null and zero-length input both give null with a logged error; decode failures are
            // caught and also give null.
            if (bytes == null || bytes.Length == 0)
            {
                DLogger.LogError(this, "[LibraryDataManager] Cannot deserialize null or empty bytes");
                return null;
            }

            try
            {
                // Decode the UTF-8 bytes to text
                var text = System.Text.Encoding.UTF8.GetString(bytes);
                return DeserializeFolderManifest(text);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Failed to deserialize LibraryFolderManifest from bytes: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Deserialize a JSON string to a LibraryFolderManifest
        /// </summary>
        /// <param name="json">JSON string to deserialize</param>
        /// <returns>Deserialized LibraryFolderManifest, or null on error</returns>
        public LibraryFolderManifest DeserializeFolderManifest(string json)
        {
            // Empty JSON is rejected before the serializer, so a null result below means the text
            // parsed to null (for example the literal "null").
            if (string.IsNullOrEmpty(json))
            {
                DLogger.LogError(this, "[LibraryDataManager] Cannot deserialize null or empty JSON string");
                return null;
            }

            try
            {
                var result = m_JsonSerializer.Deserialize<LibraryFolderManifest>(json);
                if (result == null)
                {
                    DLogger.LogError(this, "[LibraryDataManager] JsonUtility.FromJson returned null for LibraryFolderManifest");
                    return null;
                }

                return result;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Failed to deserialize LibraryFolderManifest from JSON: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Save a LibraryFolderManifest to the server and fire callbacks.
        /// </summary>
        /// <param name="catalogUid">Catalog UID (main path)</param>
        /// <param name="manifest">The LibraryFolderManifest to save</param>
        /// <param name="catalogType">Type of the catalog, eg "games"</param>
        /// <returns>True if the manifest was serialized and local state updated, false otherwise</returns>
        public async Task<bool> SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest manifest, string catalogType = null)
        {
            if (string.IsNullOrEmpty(catalogUid))
            {
                DLogger.LogError(this, "[LibraryDataManager] SaveFolderManifestAsync: catalogUid is null or empty");
                return false;
            }
            if (manifest == null)
            {
                DLogger.LogError(this, "[LibraryDataManager] SaveFolderManifestAsync: manifest is null");
                return false;
            }

            try
            {
                // Serialize to bytes
                byte[] bytes = SerializeFolderManifest(manifest);
                // A failed serialization returns null, so nothing is sent and no local state
                // changes.
                if (bytes == null || bytes.Length == 0)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] SaveFolderManifestAsync: Serialization failed for catalog '{catalogUid}'");
                    return false;
                }

                // Save to server. Callers pass their own catalogType straight through
                // and it wins over the header cache for brand-new catalogs that have not
                // yet gone through a server round-trip.
                string resolvedType = catalogType ?? GetCatalogTypeFromHeaders(catalogUid);
                // Up to 3 retries for the server write. A null result is logged but does not
                // abort: the local caches, disk cache and callbacks below are still updated, so
                // this method returns true even when the server save failed.
                var saveResult = await SerializedSaveAsync(catalogUid, FOLDERS_MANIFEST_FILENAME, bytes, nameof(SaveFolderManifestAsync), maxRetries: 3, catalogTypeHint: resolvedType).ConfigureAwait(false);

                // True from this method means serialization worked and local state was refreshed,
                // not that the server accepted the bytes.
                if (saveResult == null)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] SaveFolderManifestAsync: Server save failed for '{catalogUid}'");
                    // Continue with callback firing - local state is updated
                }

                // Update LoadedManifests with _folders.json entry so manifest shows size correctly
                lock (m_StateLock)
                {
                    if (m_LoadedManifests.TryGetValue(catalogUid, out var existingData))
                    {
                        if (existingData?.AssetManifest != null)
                        {
                            var assets = existingData.AssetManifest.OwnAssets;
                            // The manifest entry for the folders file is added only once; the
                            // match ignores case, so a differently cased path counts as already
                            // present.
                            if (assets == null || !assets.Any(a => string.Equals(a.AssetPath, FOLDERS_MANIFEST_FILENAME, StringComparison.OrdinalIgnoreCase)))
                            {
                                // New array entry - create a copy and replace
                                var newAssets = assets != null
                                    ? new List<AssetInfo>(assets)
                                    : new List<AssetInfo>();
                                newAssets.Add(new AssetInfo
                                {
                                    AssetPath = FOLDERS_MANIFEST_FILENAME,
                                    LastModified = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                                });
                                existingData.AssetManifest.OwnAssets = newAssets;
                            }

                            // Keep the loaded folder manifest in step with the saved one
                            existingData.FolderManifest = manifest;
                        }
                    }
                }

                // Cache and fire callbacks like other methods
                var memoryCacheKey = LibraryRequestKey.CreateAddressBased(
                    RequestType.FolderManifest,
                    catalogUid,
                    FOLDERS_MANIFEST_FILENAME
                );

                // Use same lock pattern as StoreInMemoryCache
                lock (m_CallbackLock)
                {
                    StoreInMemoryCache(memoryCacheKey, manifest);
                }

                // Store to disk cache
                int manifestVersion = GetManifestVersionFromLoadedManifest(catalogUid);
                int assetVersion = GetAssetVersionFromLoadedManifest(catalogUid, FOLDERS_MANIFEST_FILENAME);
                // The disk copy uses the same bytes that were sent to the server and is kept for
                // one day.
                StoreToDiskCacheWithErrorHandling(memoryCacheKey, bytes, TimeSpan.FromDays(1), assetVersion, manifestVersion);

                // Fire callbacks
                var assetRequest = new AssetRequest
                {
                    RequestType = RequestType.FolderManifest,
                    CatalogUid = catalogUid,
                    AssetPath = FOLDERS_MANIFEST_FILENAME
                };
                // Listeners are notified with success true even if the server save failed, since
                // they reflect the local state.
                InvokeCallbacks(memoryCacheKey, assetRequest, manifest, true);

                DLogger.Log(this, $"[LibraryDataManager] SaveFolderManifestAsync: Saved and notified for catalog '{catalogUid}' ({bytes.Length} bytes)");
                return true;
            }
            catch (Exception ex)
            {
                LogAssetSaveFailure($"[LibraryDataManager] SaveFolderManifestAsync failed for '{catalogUid}': {ex.Message}", ex);
                return false;
            }
        }

        #endregion

        #region --- Folder manifest: request management operations ---

        /// <summary>
        /// Fire a Request for the LibraryFolderManifest but return a Task you must await
        /// </summary>
        /// <param name="catalogUid">The catalog UID (main path)</param>
        /// <param name="priority">Request priority level</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The LibraryFolderManifest (may be null) for storing where OnDataReceivedCallback normally does it</returns>
        public async Task<LibraryFolderManifest> RequestFolderManifestAndWaitAsync(string catalogUid,
                                                                                   RequestPriority priority = RequestPriority.Medium,
                                                                                   CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(catalogUid))
            {
                DLogger.LogError(this, "[LibraryDataManager] RequestFolderManifestAndWaitAsync: catalogUid is null or empty");
                return null;
            }

            try
            {
                if (cancellationToken.IsCancellationRequested)
                    return null;

                // Create unique request ID for callback tracking
                string requestId = $"ldm-foldermanifest-{catalogUid}-{Guid.NewGuid():N}";

                // Set up callback to capture the result when the AssetRequest Callback triggers
                var tcs = new TaskCompletionSource<LibraryFolderManifest>();
                AssetRequestCallback assetRequestCallback = (subscriptionId, assetRequest, assetData, success, error) =>
                {
                    // Cancellation completes with null rather than throwing, so callers see the
                    // same result as a failed or empty request.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }

                    if (!success)
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] RequestFolderManifestAndWaitAsync: Request failed for catalog {catalogUid}: {error}");
                        tcs.TrySetResult(null);
                        return;
                    }

                    var manifest = assetData as LibraryFolderManifest;
                    if (manifest == null)
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] RequestFolderManifestAndWaitAsync: Manifest was null for catalog {catalogUid}");
                        tcs.TrySetResult(null);
                        return;
                    }

                    tcs.TrySetResult(manifest);
                };

                // Fire the folder manifest request
                long handle = 0;
                var requestResult = RequestAsset(
                    requestId,
                    RequestType.FolderManifest,
                    catalogUid,
                    FOLDERS_MANIFEST_FILENAME,
                    assetRequestCallback,
                    priority);
                handle = requestResult.handle;

                // Register cancellation to complete the task
                var registration = cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(null);
                });

                try
                {
                    return await tcs.Task.ConfigureAwait(false);
                }
                finally
                {
                    registration.Dispose();
                    if (handle != 0)
                        CancelRequest(handle);
                }
            }
            catch (OperationCanceledException)
            {
                DLogger.Log(this, $"[LibraryDataManager] RequestFolderManifestAndWaitAsync cancelled for catalog {catalogUid}");
                return null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] RequestFolderManifestAndWaitAsync failed for catalog {catalogUid}: {ex.Message}");
                return null;
            }
        }

        #endregion
    }
}
