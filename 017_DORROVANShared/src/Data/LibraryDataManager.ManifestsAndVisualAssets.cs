using DORROVAN.Shared;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CORE: Data management for library catalogs, manifests, and project information
    /// PURPOSE: Handles all library data operations including catalogs, manifests, and project metadata
    /// </summary>
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        /// <summary>
        /// ENHANCED: Requests project manifests with CRITICAL priority for immediate folder structure display
        /// ROLE: Centralized manifest loading method called when user clicks on a project in the library
        /// PURPOSE: Loads both manifest.json (for asset groups) and _folders.json (for folder structure) together
        /// WHEN_CALLED: ONLY when user actually clicks on a specific project catalog
        /// </summary>
        /// <param name="catalogUid">The unique identifier of the catalog</param>
        /// <param name="catalogType">The catalog type (project/, plugin/, palette/, image-collection/)</param>
        /// <returns>Task representing the asynchronous manifest loading operation</returns>
        [Obsolete("Do not use. Use RequestBytes(catalogUid, path) and parse in UI")]
        public async Task RequestProjectManifestsAsync(string catalogUid, string catalogType)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(catalogType))
            {
                DLogger.LogError(this, "[LibraryDataManager] Invalid catalog parameters for manifest request");
                return;
            }

            if (!m_IsInitialized)
            {
                DLogger.LogError(this, "[LibraryDataManager] Cannot request project manifests - not initialized");
                return;
            }

            try
            {
                // Check if manifest is already loaded
                lock (m_StateLock)
                {
                    if (m_LoadedManifests.ContainsKey(catalogUid))
                    {
                        var cachedManifestData = m_LoadedManifests[catalogUid];
                        DLogger.Log(this, $"[LibraryDataManager] Cache HIT for manifest: {catalogUid}");

                        // Calculate approximate memory size for logging
                        long dataSize = 1024; // Base overhead
                        if (cachedManifestData.AssetManifest != null)
                        {
                            dataSize += (cachedManifestData.AssetManifest.OwnAssets?.Count ?? 0) * 100;
                            dataSize += (cachedManifestData.AssetManifest.ReferencedAssets?.Count ?? 0) * 80;
                        }
                        if (cachedManifestData.FolderManifest != null)
                        {
                            dataSize += (cachedManifestData.FolderManifest.folders?.Count ?? 0) * 50;
                            dataSize += (cachedManifestData.FolderManifest.folderAssets?.Count ?? 0) * 50;
                        }

                        // INTELLIGENT NOTIFICATION: Notify about project manifest cache hit
                        OnCacheHit?.Invoke("ProjectManifest", $"manifest.json for {catalogUid}", dataSize);

                        // The listener is invoked while m_StateLock is held, so a handler that
                        // blocks or waits on another thread taking this lock can deadlock.
                        OnProjectManifestsLoaded?.Invoke(catalogUid, cachedManifestData);

                        // Start loading visual assets if not already loading
                        _ = LoadVisualAssetsProgressivelyAsync(cachedManifestData.VisualAssets, catalogUid);
                        return;
                    }
                }

                // CACHE MISS - Request both manifest.json and _folders.json with CRITICAL priority
                var requestStartTime = DateTime.Now;
                LogUserAction("REQUEST_START", $"Requesting manifest.json and _folders.json for {catalogUid} with CRITICAL priority");

                DLogger.Log(this, $"[LibraryDataManager] Cache MISS for manifest: {catalogUid}");

                // INTELLIGENT NOTIFICATION: Notify about project manifest cache miss
                OnCacheMiss?.Invoke("ProjectManifest", $"manifest.json for {catalogUid}");

                var assetKey = LibraryRequestKey.CreateAddressBased(RequestType.AssetManifest, catalogUid);

                // Launch both requests in parallel with CRITICAL priority
                Task<CatalogManifest> assetManifestTask = m_RequestManager.RequestAsync<CatalogManifest>(
                    assetKey.MD5,
                    RequestPriority.Critical, // Visible assets - highest priority
                    async (ct) => await LoadAssetManifestInternal(catalogUid, catalogType, ct),
                    m_MasterCancellationTokenSource.Token,
                    $"Loading asset manifest for {catalogUid}",
                    $"User clicked on project {catalogUid} - need manifest.json to show folder structure"
                );

                var folderKey = LibraryRequestKey.CreateAddressBased(RequestType.FolderManifest, catalogUid);

                Task<LibraryFolderManifest?> foldersTask = m_RequestManager.RequestAsync<LibraryFolderManifest>(
                    folderKey.MD5,
                    RequestPriority.Critical, // Critical for folder structure display
                    async (ct) => await LoadFolderManifestInternal(catalogUid, catalogType, ct),
                    m_MasterCancellationTokenSource.Token,
                    folderKey.Description,
                    $"User clicked on project {catalogUid} - need _folders.json to show folder structure"
                );

                // Wait for both requests to complete
                var assetManifest = await assetManifestTask;
                // Both requests were started before either await, so they run in parallel. If the
                // asset manifest task faults, the folder result is never awaited and the outer
                // catch reports the error.
                var folderManifest = await foldersTask;

                var totalTime = DateTime.Now - requestStartTime;
                LogUserAction("REQUEST_COMPLETE", $"Received manifests for {catalogUid} in {totalTime.TotalMilliseconds:F0}ms - ready to display folder structure");

                // Create complete manifest data structure
                var manifestData = new ProjectManifestData(catalogUid, catalogType)
                {
                    AssetManifest = assetManifest,
                    FolderManifest = folderManifest
                };

                // Identify visual assets from the asset manifest
                if (assetManifest != null)
                {
                    manifestData.VisualAssets = IdentifyVisualAssets(assetManifest, catalogUid);
                }

                // INTELLIGENT CACHE INVALIDATION: Check for stale cache entries
                if (assetManifest != null)
                {
                    // Stale entries are cleared before the new manifest is stored and published,
                    // so listeners do not read cache entries older than this manifest.
                    await InvalidateStaleCacheEntriesForCatalogAsync(catalogUid, assetManifest);
                }

                // Store manifest data
                lock (m_StateLock)
                {
                    // A concurrent call for the same catalog may also get here; the last writer
                    // wins and both raise the loaded event.
                    m_LoadedManifests[catalogUid] = manifestData;
                }

                // Notify completion
                OnProjectManifestsLoaded?.Invoke(catalogUid, manifestData);

                // Start loading visual assets immediately
                if (manifestData.VisualAssets.Count > 0)
                {
                    OnVisualAssetsIdentified?.Invoke(catalogUid, manifestData.VisualAssets);
                    _ = LoadVisualAssetsProgressivelyAsync(manifestData.VisualAssets, catalogUid);
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error handling project click for {catalogUid}: {ex.Message}");
                OnLoadingError?.Invoke(ex);
            }
        }

        /// <summary>
        /// CENTRALIZED PATTERN: Load visual assets progressively using centralized request management
        /// ROLE: Loads and requests visual assets with UI-visible > adjacent-to-visible priority using ProjectManifestRequestManager
        /// PURPOSE: Handle progressive loading using centralized management for request deduplication and queueing
        /// </summary>
        /// <param name="visualAssets">List of visual assets to load</param>
        /// <param name="catalogUid">The catalog UID these assets belong to</param>
        public async Task LoadVisualAssetsProgressivelyAsync(List<VisualAssetInfo> visualAssets, string catalogUid)
        {
            if (visualAssets == null || visualAssets.Count == 0)
            {
                return;
            }

            try
            {
                // Store assets in the queue for future updates
                lock (m_StateLock)
                {
                    // This replaces any earlier list for the catalog, so UpdateVisibleAssets only
                    // sees the list from the most recent call.
                    m_VisualAssetQueues[catalogUid] = visualAssets;
                }

                // CENTRALIZED PATTERN: Request all visual assets through central request manager for proper deduplication
                var immediateAssets = visualAssets.Where(v => v.IsVisible).ToList();
                var thumbnailAssets = visualAssets.Where(v => v.Priority == RequestPriority.High && !v.IsVisible).ToList();
                var mediumAssets = visualAssets.Where(v => v.Priority == RequestPriority.Medium).ToList();
                // This filter does not exclude the assets matched above; any asset whose priority
                // casts to 3 or less is also queued here. Duplicates are absorbed by the
                // IsRequested check in LoadVisualAssetAsync, and whichever call starts first sets
                // the priority used.
                var backgroundAssets = visualAssets.Where(v => (int)v.Priority <= 3).ToList();

                // Request asset loading through central request manager for proper deduplication
                foreach (var asset in immediateAssets)
                {
                    _ = LoadVisualAssetAsync(asset, catalogUid, RequestPriority.Critical);
                }

                foreach (var asset in thumbnailAssets)
                {
                    _ = LoadVisualAssetAsync(asset, catalogUid, RequestPriority.High);
                }

                // Start medium priority assets (adjacent to visible)
                foreach (var asset in mediumAssets)
                {
                    _ = LoadVisualAssetAsync(asset, catalogUid, RequestPriority.Medium);
                }

                // Start background assets in parallel
                foreach (var asset in backgroundAssets)
                {
                    _ = LoadVisualAssetAsync(asset, catalogUid, RequestPriority.Low);
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error during progressive visual loading for {catalogUid}: {ex.Message}");
                OnLoadingError?.Invoke(ex);
            }
        }

        /// <summary>
        /// CENTRALIZED PATTERN: Update which assets are currently visible and priority levels using central request manager
        /// ROLE: Updates asset visibility flags and request priorities through centralized request management
        /// </summary>
        /// <param name="visibleAssetPaths">List of asset paths currently visible in UI</param>
        public void UpdateVisibleAssets(List<string> visibleAssetPaths)
        {
            if (visibleAssetPaths == null)
            {
                visibleAssetPaths = new List<string>();
            }

            lock (m_StateLock)
            {
                // Update visible paths set for centralized queue
                m_VisibleAssetPaths.Clear();
                foreach (var path in visibleAssetPaths)
                {
                    m_VisibleAssetPaths.Add(path);
                }

                // Update our internal asset info to reflect new visibility using centralized request manager
                foreach (var catalogAssets in m_VisualAssetQueues.Values)
                {
                    foreach (var asset in catalogAssets)
                    {
                        // Visibility is recomputed for every asset in every catalog queue, so
                        // assets that scroll out of view drop back to not visible. Their priority
                        // is only raised here, never lowered.
                        asset.IsVisible = m_VisibleAssetPaths.Contains(asset.AssetPath);

                        // CENTRALIZED PATTERN: If the asset is visible and not yet requested, request through central request manager
                        if (asset.IsVisible && !asset.IsLoaded && !asset.IsRequested)
                        {
                            // Only assets that have not yet been requested get a Critical request;
                            // one already queued at a lower priority keeps that priority.
                            asset.Priority = RequestPriority.Critical;
                            // Request immediately through central request manager instead of direct disk caching
                            _ = LoadVisualAssetAsync(asset, asset.CatalogUid, RequestPriority.Critical);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CENTRALIZED PATTERN: Load individual visual asset through central request manager for proper deduplication
        /// ROLE: Loads visual asset data through ProjectManifestRequestManager with disk cache integration
        /// PURPOSE: Request individual visual assets through central request manager to ensure single-point access for all asset requests
        /// </summary>
        private async Task LoadVisualAssetAsync(VisualAssetInfo assetInfo, string catalogUid, RequestPriority priority)
        {
            // This check and the MarkRequested call that follows are not atomic, so the guard
            // relies on callers being serialized. UpdateVisibleAssets makes its calls under
            // m_StateLock, but the fire-and-forget calls from LoadVisualAssetsProgressivelyAsync
            // are not under any lock.
            if (assetInfo.IsLoaded || assetInfo.IsRequested)
            {
                return;
            }

            // Mark as requested to prevent duplicate requests
            assetInfo.MarkRequested();
            var requestStartTime = DateTime.Now;
            var priorityText = priority == RequestPriority.Critical ? "CRITICAL (visible)" :
                               priority == RequestPriority.High ? "HIGH (thumbnail)" :
                               priority == RequestPriority.Medium ? "MEDIUM (adjacent)" : "LOW (background)";

            LogUserAction("ASSET_REQUEST_START", $"Requesting {assetInfo.Type} '{assetInfo.AssetPath}' with {priorityText} priority");

            try
            {
                // STEP 1: Check disk cache first for instant loading
                var cacheCheckStart = DateTime.Now;
                // The same RawBytes key is used both for the disk cache lookup and, through its
                // MD5, as the request manager's deduplication key.
                var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetInfo.AssetPath!);
                var cachedData = await m_DiskCacheManager.GetAsync(requestKey);
                var cacheCheckTime = DateTime.Now - cacheCheckStart;

                byte[] imageData;
                if (cachedData != null)
                {
                    imageData = cachedData;
                    var totalTime = DateTime.Now - requestStartTime;
                    LogUserAction("ASSET_CACHE_HIT", $"Cache hit for {assetInfo.Type} '{assetInfo.AssetPath}' in {totalTime.TotalMilliseconds:F0}ms (cache: {cacheCheckTime.TotalMilliseconds:F0}ms, {imageData.Length} bytes)");

                    // Update cache hit statistics
                    OnCacheHit?.Invoke(assetInfo.Type.ToString(), $"{catalogUid}:{assetInfo.AssetPath}", imageData.Length);
                }
                else
                {
                    // STEP 2: Cache miss
                    LogUserAction("ASSET_CACHE_MISS", $"Cache miss for {assetInfo.Type} '{assetInfo.AssetPath}' - requesting from network");

                    // STEP 3: Use central request manager to load from network
                    var networkStartTime = DateTime.Now;
                    imageData = await m_RequestManager.RequestAsync<byte[]>(
                    requestKey.MD5,
                    priority, // Pass priority directly to RequestAsync
                    async (ct) => await LoadImageDataInternal(catalogUid, assetInfo.AssetPath!, ct),
                    description: requestKey.Description,
                    reason: $"Loading {assetInfo.Type} - {priorityText}"
                );

                    // Cache loaded data to disk for future use
                    var networkTime = DateTime.Now - networkStartTime;
                    var totalLoadTime = DateTime.Now - requestStartTime;

                    // An empty or null network result is not written to the disk cache, so a later
                    // call will try the network again.
                    if (imageData != null && imageData.Length > 0)
                    {
                        StoreToDiskCacheWithErrorHandling(requestKey, imageData);
                        LogUserAction("ASSET_NETWORK_SUCCESS", $"Network loaded {assetInfo.Type} '{assetInfo.AssetPath}' in {totalLoadTime.TotalMilliseconds:F0}ms (network: {networkTime.TotalMilliseconds:F0}ms, {imageData.Length} bytes)");
                    }
                }

                // STEP 4: Mark as loaded and complete
                if (imageData != null && imageData.Length > 0)
                {
                    // An asset that failed stays marked as requested, so UpdateVisibleAssets will
                    // not retry it even when it becomes visible again.
                    assetInfo.MarkLoaded();
                }
                else
                {
                    var totalTime = DateTime.Now - requestStartTime;
                    var errorMsg = "No image data received";
                    assetInfo.MarkFailed(errorMsg);
                    LogUserAction("ASSET_FAILED", $"Failed to load {assetInfo.Type} '{assetInfo.AssetPath}' after {totalTime.TotalMilliseconds:F0}ms - no data received");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are recorded on the asset and logged as warnings but never rethrown,
                // because callers discard this task and would not observe them.
                var errorMsg = $"Failed to load visual asset: {ex.Message}";
                assetInfo.MarkFailed(errorMsg);

                // Normal asset loading issue - log as warning, not error/exception
                DLogger.LogWarning(this, $"[LibraryDataManager] {errorMsg} - Asset: {assetInfo.AssetPath}");
            }
        }

        /// <summary>
        /// CENTRALIZED PATTERN: Identify visual assets from manifest and determine priority levels
        /// ROLE: Analyzes asset manifest to identify image/thumbnail files and assign loading priorities
        /// PURPOSE: Prepare visual asset list for progressive loading with proper priority ordering
        /// </summary>
        private List<VisualAssetInfo> IdentifyVisualAssets(CatalogManifest manifest, string catalogUid)
        {
            var visualAssets = new List<VisualAssetInfo>();

            if (manifest?.OwnAssets == null)
            {
                return visualAssets;
            }

            // Analyze all assets to identify visual content
            foreach (var asset in manifest.OwnAssets)
            {
                // An asset that has no path cannot be keyed for caching or loading, so it is
                // skipped.
                if (asset?.AssetPath == null || string.IsNullOrEmpty(asset.AssetPath))
                {
                    continue;
                }

                var assetType = DetermineVisualAssetType(asset.AssetPath);
                if (assetType.HasValue)
                {
                    // Determine priority based on asset type and name patterns
                    var priority = DetermineVisualAssetPriority(asset.AssetPath, assetType.Value);

                    // Calculate load order (lower numbers = higher priority)
                    var loadOrder = CalculateLoadOrder(asset.AssetPath, assetType.Value);

                    var visualAsset = new VisualAssetInfo(asset.AssetPath, catalogUid, assetType.Value)
                    {
                        Priority = priority,
                        LoadOrder = loadOrder,
                        EstimatedSize = EstimateAssetSize(asset.AssetPath, assetType.Value),
                        IsVisible = false // Will be updated by UI
                    };

                    visualAssets.Add(visualAsset);
                }
            }

            // Sort by load order (ascending = higher priority first)
            visualAssets.Sort((a, b) => a.LoadOrder.CompareTo(b.LoadOrder));
             return visualAssets;
        }

        /// <summary>
        /// Determine if an asset is a visual asset based on file extension and name patterns
        /// ROLE: Asset type detection using file extensions and naming patterns
        /// </summary>
        private VisualAssetType? DetermineVisualAssetType(string assetPath)
        {
            var pathLower = assetPath.ToLowerInvariant();

            // IGNORE: folders.json and manifest.json are not visual assets
            if (pathLower.EndsWith(FOLDERS_MANIFEST_FILENAME) || pathLower.EndsWith("manifest.json"))
            {
                return null;
            }

            // Thumbnail patterns
            if (pathLower.Contains("thumbnail.png") || pathLower.Contains("thumbnail.webp"))
            {
                return VisualAssetType.Thumbnail;
            }

            // Preview patterns
            if (pathLower.Contains("preview") && (pathLower.EndsWith(".png") || pathLower.EndsWith(".jpg") || pathLower.EndsWith(".jpeg")))
            {
                return VisualAssetType.Preview;
            }

            // Icon patterns
            if (pathLower.Contains("icon") && (pathLower.EndsWith(".png") || pathLower.EndsWith(".jpg") || pathLower.EndsWith(".jpeg")))
            {
                return VisualAssetType.Icon;
            }

            // Text files named .file (likely renamed images) - treat as Image type
            if (pathLower.EndsWith(".file") && IsLikelyImageFile(pathLower))
            {
                return VisualAssetType.Image;
            }

            // General image files
            if (pathLower.EndsWith(".png") || pathLower.EndsWith(".jpg") || pathLower.EndsWith(".jpeg") ||
                pathLower.EndsWith(".gif") || pathLower.EndsWith(".webp"))
            {
                return VisualAssetType.Image;
            }

            return null; // Not a visual asset
        }

        /// <summary>
        /// Determine priority level for visual asset loading
        /// ROLE: Assign priority based on asset type and naming patterns
        /// </summary>
        private RequestPriority DetermineVisualAssetPriority(string assetPath, VisualAssetType assetType)
        {
            switch (assetType)
            {
                case VisualAssetType.Thumbnail:
                    return RequestPriority.High; // Thumbnails are highly visible

                case VisualAssetType.Icon:
                    return RequestPriority.High; // Icons are commonly visible in UI

                case VisualAssetType.Preview:
                    return RequestPriority.Medium; // Previews are important but less critical

                case VisualAssetType.Image:
                    // Check for common important image patterns
                    var pathLower = assetPath.ToLowerInvariant();
                    // The keywords here must stay in step with the adjustments in
                    // CalculateLoadOrder so that priority and load order rank the same paths
                    // alike.
                    if (pathLower.Contains("card") || pathLower.Contains("template") || pathLower.Contains("cover"))
                    {
                        return RequestPriority.Medium; // Card/template images are moderately important
                    }
                    return RequestPriority.Low; // General images are low priority

                default:
                    return RequestPriority.Low;
            }
        }

        /// <summary>
        /// Calculate load order for visual assets (lower numbers = higher priority)
        /// ROLE: Determine sequential loading order based on asset importance and type
        /// </summary>
        private int CalculateLoadOrder(string assetPath, VisualAssetType assetType)
        {
            int baseOrder;

            // Base order by asset type
            switch (assetType)
            {
                case VisualAssetType.Thumbnail:
                    baseOrder = 100; // Highest priority
                    break;
                case VisualAssetType.Icon:
                    baseOrder = 200; // Second highest
                    break;
                case VisualAssetType.Preview:
                    baseOrder = 300; // Medium priority
                    break;
                case VisualAssetType.Image:
                    baseOrder = 400; // Lower priority
                    break;
                default:
                    baseOrder = 500; // Lowest priority
                    break;
            }

            // Adjust based on naming patterns
            var pathLower = assetPath.ToLowerInvariant();
            // The two adjustments can both apply. For example, "cover_card.png" is an Image that
            // gets 400 - 50 - 25 = 325, which ranks ahead of a plain Preview at 300 only if the
            // preview gets no boost of its own.
            if (pathLower.Contains("cover") || pathLower.Contains("main"))
            {
                baseOrder -= 50; // Make cover/main images higher priority
            }
            if (pathLower.Contains("card") || pathLower.Contains("template"))
            {
                baseOrder -= 25; // Slightly boost card/template images
            }

            return baseOrder;
        }

        /// <summary>
        /// ROLE: Asset size estimation using asset type
        /// </summary>
        private long EstimateAssetSize(string assetPath, VisualAssetType assetType)
        {
            // Estimate based on asset type
            switch (assetType)
            {
                case VisualAssetType.Thumbnail:
                    return 50 * 1024; // Typical thumbnail ~50KB

                case VisualAssetType.Icon:
                    return 20 * 1024; // Typical icon ~20KB

                case VisualAssetType.Preview:
                    return 200 * 1024; // Typical preview ~200KB

                case VisualAssetType.Image:
                    return 500 * 1024; // Standard images ~500KB

                default:
                    return 100 * 1024; // Default estimate ~100KB
            }
        }

        /// <summary>
        /// ROLE: Determine if a file with .file extension is likely an image based on path patterns
        /// </summary>
        private bool IsLikelyImageFile(string filePath)
        {
            var pathLower = filePath.ToLowerInvariant();

            // Check for image-related keywords in the path
            var imageKeywords = new[] { "image", "img", "picture", "pic", "photo", "card", "template", "cover", "background", "bg" };

            // The match is a plain substring test, so short keywords such as "bg" and "pic" also
            // match unrelated words that contain them.
            return imageKeywords.Any(keyword => pathLower.Contains(keyword));
        }

        /// <summary>
        /// CENTRALIZED PATTERN: Log user action with sequence number for tracing
        /// </summary>
        private void LogUserAction(string actionType, string description)
        {
            lock (m_StateLock)
            {
                // The number goes up for every entry and is never reset, so gaps in the kept
                // entries show which older ones were dropped. It is printed with at least four
                // digits, for example 0042.
                m_LogSequenceNumber++;
                var logEntry = $"[{m_LogSequenceNumber:D4}] {DateTime.Now:HH:mm:ss.fff} {actionType}: {description}";
                m_UserActionLog.Add(logEntry);

                // Keep only recent history to prevent memory growth
                if (m_UserActionLog.Count > 50)
                {
                    m_UserActionLog.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// CENTRALIZED PATTERN: Log current request manager status for informative timestamps using logging service
        /// </summary>
        private void LogCurrentStatus(object? state)
        {
            if (!m_IsInitialized || m_IsDisposed)
            {
                return;
            }

            try
            {
                var stats = GetStats();

                // Only log status if there's actual activity happening
                if (stats?.RequestManagerStats?.ActiveRequestsCount == 0)
                {
                    return; // Skip empty status logs
                }

                // The LibraryRequestManager now handles comprehensive request manager logging
                var detailedManifestStatus = m_RequestManager.GetDetailedStatus();
                var metrics = GetSubscriptionCount();

                lock (m_StateLock)
                {
                    if (m_UserActionLog.Count > 0)
                    {
                        var recentActions = m_UserActionLog.TakeLast(3).ToList();
                    }
                }

            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error in periodic status logging: {ex.Message}");
            }
        }

        #region Private Methods

        /// <summary>
        /// ORIGINAL: Load image collection headers from remote source containing all available catalog data
        /// ROLE: Direct loading implementation for image collection catalogs without disk cache integration
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for request cancellation</param>
        /// <returns>List of image collection headers with complete catalog information</returns>
        private async Task<List<CatalogHeaderInfo>> LoadImageCollectionHeadersInternal(CancellationToken cancellationToken)
        {
            return await FetchImageCollectionHeaders(cancellationToken);
        }

        /// <summary>
        /// ORIGINAL: Load game project headers from remote source containing all available catalog data
        /// ROLE: Direct loading implementation for game project catalogs without disk cache integration
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for request cancellation</param>
        /// <returns>List of game project headers with complete catalog information</returns>
        private async Task<List<CatalogHeaderInfo>> LoadGameProjectHeadersInternal(CancellationToken cancellationToken)
        {
            return await FetchGameProjectHeaders(cancellationToken);
        }

        /// <summary>
        /// ORIGINAL: Load asset manifest, coalescing concurrent loads of the same catalog
        /// ROLE: Loads project asset manifest through a single in-flight task per catalog UID
        /// </summary>
        /// <param name="catalogUid">The catalog UID of the project</param>
        /// <param name="catalogType">Type of catalog to determine file path</param>
        /// <param name="cancellationToken">Cancellation token for request cancellation</param>
        /// <returns>Asset manifest with complete asset information and version data</returns>
        private Task<CatalogManifest> LoadAssetManifestInternal(string catalogUid, string catalogType, CancellationToken cancellationToken = default)
        {
            // AssetMgr reload-race short-circuit: catalog.json unreadable → no manifest.
            // Skips /assets + etc. probes for catalogs confirmed dead during a delete cascade.
            lock (m_StateLock)
            {
                // A catalog flagged by MarkCatalogDeleted returns a completed null result here,
                // before any coalescing entry is created, so no network or disk probe is made for
                // it.
                if (m_KnownDeletedCatalogs.Contains(catalogUid))
                {
                    return Task.FromResult<CatalogManifest?>(null);
                }
            }

            // Single-flight coalescing: store the raw (uncoalesced) task — GetOrAdd returns the
            // SAME task instance for concurrent callers on the same catalog UID.
            //
            // Removal of the dictionary entry is decoupled from awaiter success: a ContinueWith
            // on the raw inner task fires whether the load succeeded, faulted, or canceled, so
            // the next caller after a fault gets a fresh attempt instead of re-awaiting a
            // permanently-faulted entry.
            var task = m_InFlightAssetManifestLoads.GetOrAdd(
                catalogUid,
                uid => LoadAssetManifestUncoalescedAsync(uid, catalogType, m_MasterCancellationTokenSource.Token));

            // The removal runs whether the load succeeded, faulted or was canceled, so the next
            // caller after a failure starts a fresh attempt instead of re-awaiting a faulted task.
            // The key-and-value overload removes the entry only if it still maps to this exact
            // task, so a newer load stored under the same UID is never evicted by an older
            // continuation.
            _ = task.ContinueWith(
                _ => m_InFlightAssetManifestLoads.TryRemove(new KeyValuePair<string, Task<CatalogManifest?>>(catalogUid, task)),
                TaskScheduler.Default);
            return task;
        }

        /// <summary>
        /// Wraps logger calls for asset paths with a classified prefix per
        /// <see cref="AssetReadError"/>: [missing-asset] (404 / file-not-found),
        /// [no-access] (IOException / UnauthorizedAccess), or unprefixed (other).
        /// Prefixes let triage grep their way to the offending catalog instead of
        /// reading "Asset manifest not found" everywhere.
        /// </summary>
        private void LogAssetReadFailure(string message, Exception ex)
        {
            // AssetMissing covers 404 and file-not-found errors, and NoFileAccess covers IO and
            // access errors. Anything else is logged as a real error.
            switch (AssetReadError.Classify(ex))
            {
                case AssetReadErrorKind.MissingAsset:
                    DLogger.LogWarning(this, $"[missing-asset] {message}");
                    break;
                case AssetReadErrorKind.NoAccess:
                    DLogger.LogWarning(this, $"[no-access] {message}");
                    break;
                default:
                    DLogger.LogError(this, message);
                    break;
            }
        }

        /// <summary>
        /// Save-side parallel of <see cref="LogAssetReadFailure"/>. Mirrors that prefix
        /// classification for save paths so live-server log triage can separate
        /// missing-asset / permission-denied SAVE failures (DirectoryNotFoundException,
        /// UnauthorizedAccessException, IOException "another process") from genuine
        /// save bugs. File-missing-on-write and directory-missing-mkdir share the
        /// [save-missing-asset] prefix; PIV-style locked-file IOException on write
        /// AND read-only-media mkdir IOException share the [save-no-access] prefix.
        /// </summary>
        private void LogAssetSaveFailure(string message, Exception ex)
        {
            switch (AssetReadError.Classify(ex))
            {
                case AssetReadErrorKind.MissingAsset:
                    DLogger.LogWarning(this, $"[save-missing-asset] {message}");
                    break;
                case AssetReadErrorKind.NoAccess:
                    DLogger.LogWarning(this, $"[save-no-access] {message}");
                    break;
                default:
                    DLogger.LogError(this, message);
                    break;
            }
        }

        /// <summary>
        /// Flips a catalog to known-deleted state. Drops cached manifests so the next
        /// LoadAssetManifestInternal call short-circuits via the known-deleted guard.
        /// Used by the cascade-corruption catch path: GetCatalog hit an orphan entry
        /// whose catalog.json no longer exists, so we treat the catalog as deleted and
        /// stop probing it.
        /// </summary>
        private void MarkCatalogDeleted(string catalogUid)
        {
            // Marking the catalog as deleted and dropping its loaded manifest happen under one
            // lock, so a reader never sees the flag set while an old manifest is still served.
            lock (m_StateLock)
            {
                m_KnownDeletedCatalogs.Add(catalogUid);
                m_LoadedManifests.Remove(catalogUid);
            }
            lock (m_CallbackLock)
            {
                // Memory cache keys for a catalog are expected to start with "uid:". Matching on
                // the colon keeps a UID such as "ab" from also removing entries for "abc".
                var prefix = catalogUid + ":";
                var keysToRemove = new List<string>();
                // The matching keys are gathered first and removed afterwards, so the dictionary
                // is not changed while it is being enumerated.
                foreach (string key in m_MemoryCache.Keys)
                {
                    if (key.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    m_MemoryCache.Remove(key);
                }
            }
        }


        /// <summary>
        /// Internal method to load folder manifest with memory and disk caching
        /// ROLE: _folders.json loading from loaded manifests, disk cache, or remote source
        /// </summary>
        /// <param name="catalogUid">The catalog UID of the project</param>
        /// <param name="catalogType">Type of catalog to determine file path</param>
        /// <param name="cancellationToken">Cancellation token for request cancellation</param>
        /// <returns>Folder manifest with optimized structure</returns>
        private async Task<LibraryFolderManifest?> LoadFolderManifestInternal(string catalogUid, string catalogType, CancellationToken cancellationToken = default)
        {
            try
            {
                lock (m_StateLock)
                {
                    // The in-memory manifest is checked before the disk cache; its size figure is
                    // only an estimate for the notification, for example 512 + 3*50 + 6*50 = 962
                    // bytes.
                    if (m_LoadedManifests.TryGetValue(catalogUid, out var loadedData) && loadedData?.FolderManifest != null)
                    {
                        long dataSize = 512;
                        dataSize += (loadedData.FolderManifest.folders?.Count ?? 0) * 50;
                        dataSize += (loadedData.FolderManifest.folderAssets?.Count ?? 0) * 50;
                        OnCacheHit?.Invoke("FolderManifest", $"_folders.json for {catalogUid}", dataSize);

                        return loadedData.FolderManifest;
                    }
                }

                try
                {
                    var diskKey = LibraryRequestKey.CreateAddressBased(RequestType.FolderManifest, catalogUid);
                    var disk = await m_DiskCacheManager.GetAsync(diskKey);
                    // A disk entry that is empty or cannot be parsed falls through to the network
                    // load instead of being returned.
                    if (disk != null && disk.Length > 0)
                    {
                        var manifest = DeserializeFolderManifest(disk);
                        if (manifest != null)
                        {
                            OnCacheHit?.Invoke("FolderManifest", $"_folders.json for {catalogUid} (disk)", disk.Length);
                            return manifest;
                        }
                    }
                }
                catch (Exception hitEx)
                {
                    DLogger.LogWarning(this, $"[LibraryDataManager] Failed reading folder manifest from disk cache for {catalogUid}: {hitEx.Message}");
                }

                OnCacheMiss?.Invoke("FolderManifest", $"_folders.json for {catalogUid}");

                // Use existing flexible GetBytesByPath method for folder manifest loading
                var (data, used) = await GetBytesByPath(catalogUid, FOLDERS_MANIFEST_FILENAME, catalogType, cancellationToken);

                if (data != null && data.Length > 0)
                {
                    // Process the folder manifest with centralized JSON processing
                    var manifest = DeserializeFolderManifest(data);
                    if (manifest != null)
                    {
                        // A failure to persist is logged and ignored; the parsed manifest is still
                        // returned.
                        try
                        {
                            var diskKey = LibraryRequestKey.CreateAddressBased(RequestType.FolderManifest, catalogUid);
                            var folderVersion = GetManifestVersionFromLoadedManifest(catalogUid);
                            // Disk entries are kept for 30 days and tagged with the version of the
                            // loaded asset manifest, if one exists, so the stale-entry check can
                            // match them later.
                            StoreToDiskCacheWithErrorHandling(diskKey, data, TimeSpan.FromDays(30), 0, folderVersion);
                        }
                        catch (Exception persistEx)
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] Failed to persist folder manifest to disk for {catalogUid}: {persistEx.Message}");
                        }
                    }
                    else
                    {
                        DLogger.LogError(this, $"[LibraryDataManager] Failed to parse JSON for {catalogUid}");
                    }
                    // This returns null when parsing fails, the same as when no data was received,
                    // so callers cannot tell the two cases apart.
                    return manifest;
                }

                return null;
            }
            catch (Exception ex)
            {
                // Failures are classified so that a missing file or denied access logs as a
                // warning, and the caller still gets null rather than an exception.
                LogAssetReadFailure($"[LibraryDataManager] Error loading folder manifest for {catalogUid}: {ex.Message}", ex);
                return null;
            }
        }
        #endregion
    }
}
