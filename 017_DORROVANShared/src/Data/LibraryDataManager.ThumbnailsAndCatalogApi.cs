using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Logging;

// Add CatalogsMgr namespace alias for easier access
using CatalogsMgr = lanrovel.shared.CatalogsMgr;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Central data manager for addressable library loading with advanced caching, hyper-fast source detection,
    /// dynamic priority, and intelligent eviction mechanisms.
    /// Shared between Client and Server environments with environment-specific behaviors.
    ///
    /// NEW ARCHITECTURE: Uses PersistentStore for metadata and SMART publishing checkpoints:
    /// - PersistentStore: Single source of truth for all addressable metadata
    /// - Checkpoint triggers: Only publish when content actually changes (UID sets, asset data)
    /// - Current memory cache: 512MB fixed size with LRU eviction
    /// - No more 10,000 file cache - eliminates file explosion
    ///
    /// SMART CHECKPOINT TRIGGERS (no more time-based publishing):
    /// - UID set changes: When active UID sets are modified
    /// - Asset load completion: When individual assets finish downloading
    /// - State persistence: When PersistentStore saves properties/tags
    /// - Server notifications: When checkpoints are requested by PersistentStore
    ///
    /// CHANGE THRESHOLD PROTECTION:
    /// - Minimum checkpoint interval: 30 seconds between publishes (prevents spam)
    /// - Change count threshold: Only publish if significant changes detected
    /// - Force checkpoint: Available for critical operations (shutdown, manual sync)
    /// </summary>
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        private async Task<List<CatalogHeaderInfo>> FetchGameProjectHeaders(CancellationToken cancellationToken)
        {
            var headers = new List<CatalogHeaderInfo>();

            try
            {
                // Guard: skip during pre-auth startup phase when catalog manager is not yet initialized
                if (!m_LibraryManager.IsCatalogSystemAvailable)
                {
                    // An empty list here means the catalog is not ready yet, not that there are no
                    // projects.
                    DLogger.Log(this, "[LibraryDataManager] CatalogSystem not available for GameProjects (pre-auth boot)");
                    return headers;
                }

                // Get CatalogGameProjects API using ICatalogsMgrService AvailableServices approach
                var gameProjectsApi = m_LibraryManager.GetCatalogApi<lanrovel.shared.CatalogsMgr.Models.GameProject>("projects");

                if(gameProjectsApi == null)
                {
                    DLogger.LogWarning(this, "[LibraryDataManager] GameProjectsApi is null");
                    return headers;
                }

                // Fetch active GameProjects (api/v1/catalogs/gameprojects/)
                var activeTask = gameProjectsApi.Search(new lanrovel.shared.CatalogsMgr.GameProjectSearchCriteria
                {
                    PageSize = 1000,
                    EntryStatus = "active",
                    SortBy = "last_modified_at",
                    SortDirection = "desc"
                });

                // Fetch created GameProjects (api/v1/catalogs/gameprojects/created/)
                var createdTask = gameProjectsApi.Search(new lanrovel.shared.CatalogsMgr.GameProjectSearchCriteria
                {
                    PageSize = 1000,
                    EntryStatus = "created",
                    SortBy = "last_modified_at",
                    SortDirection = "desc"
                });

                // Both searches run concurrently. If either throws, WhenAll rethrows, the catch
                // below logs it, and an empty list is returned, even if the other search
                // succeeded.
                var results = await Task.WhenAll(activeTask, createdTask);

                // Each search returns at most 1000 items because only one page is read, sorted
                // newest-modified first.
                DLogger.Log(this, $"[LibraryDataManager] FetchGameProjectHeaders: Received {results[0]?.Items?.Count ?? 0} active projects, {results[1]?.Items?.Count ?? 0} created projects");

                // Process active projects (api/v1/catalogs/gameprojects/)
                if (results[0]?.Items != null)
                {
                    DLogger.Log(this, $"[LibraryDataManager] Processing {results[0].Items.Count} active projects:");
                    foreach (var project in results[0].Items)
                    {
                        // A null AccessControl gives a null value, which is not "none", so a
                        // project with no access-control block is treated as public.
                        var accessControlValue = project.AccessControl?.AllUsers;
                        var isPublic = accessControlValue != "none";

                        headers.Add(new CatalogHeaderInfo
                        {
                            Id = project.Uid,
                            Name = project.Name,
                            Type = "gameproject",
                            Description = project.Description ?? "",
                            Owner = project.CreatedByUsername ?? "Unknown",
                            CreatedDate = DateTimeOffset.FromUnixTimeSeconds(project.CreatedAt).DateTime,
                            // Access control: all_users = "none" means private
                            IsPublic = isPublic,
                            // Include actual LastModifiedAt for cache invalidation
                            LastModifiedAt = project.LastModifiedAt,
                            // Include actual manifest version for server-side cache invalidation
                            ManifestVersion = project.Manifest?.Version ?? 0
                        });
                    }
                }

                // Process created projects (api/v1/catalogs/gameprojects/created/)
                if (results[1]?.Items != null)
                {
                    foreach (var project in results[1].Items)
                    {
                        // Only add if not already present from active list
                        if (!headers.Any(h => h.Id == project.Uid))
                        {
                            var accessControlValue = project.AccessControl?.AllUsers;
                            var isPublic = accessControlValue != "none";

                            headers.Add(new CatalogHeaderInfo
                            {
                                Id = project.Uid,
                                Name = project.Name,
                                Type = "gameproject",
                                Description = project.Description ?? "",
                                Owner = project.CreatedByUsername ?? "Unknown",
                                CreatedDate = DateTimeOffset.FromUnixTimeSeconds(project.CreatedAt).DateTime,
                                // Access control: all_users = "none" means private
                                IsPublic = isPublic,
                                // Include actual LastModifiedAt for cache invalidation
                                LastModifiedAt = project.LastModifiedAt,
                                // Include actual manifest version for server-side cache invalidation
                                ManifestVersion = project.Manifest?.Version ?? 0
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error fetching GameProject headers: {ex.Message}");
            }

            // Errors are swallowed, so callers always get a list, possibly empty or partial, never
            // an exception.
            return headers;
        }

        #region Event Handlers

        private void OnRequestStarted(LibraryRequest request)
        {
        }

        private void OnRequestCompleted(LibraryRequest request)
        {
        }

        #endregion

        #region Thumbnail Public Interface

        /// <summary>
        /// Request thumbnail loading with priority-based queuing and advanced caching
        /// </summary>
        public async Task<string> RequestThumbnailAsync(string catalogUid, string catalogType, string assetPath,
            RequestPriority priority = RequestPriority.Medium, CancellationToken cancellationToken = default)
        {
            // catalogType may be empty. Only the uid and path take part in the request key.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
            {
                DLogger.LogWarning(this, "[LibraryDataManager] Invalid parameters for thumbnail request");
                return null;
            }

            var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.Thumbnail, catalogUid, assetPath);

            try
            {
                // The returned request id is not used. Callers get the MD5 key, which is also the
                // id passed to CancelThumbnailRequest. A second request for the same catalog and
                // path produces the same key.
                var requestId = m_RequestManager.RequestAsync<object>(
                    requestKey.MD5,
                    priority,
                    async (ct) => await LoadThumbnailInternal(catalogUid, catalogType, assetPath, requestKey.MD5, ct),
                    cancellationToken,
                    requestKey.Description
                );

                // The MD5 is returned as soon as the work is queued, before any bytes are loaded.
                // Callers must pick up the result through the key.
                return requestKey.MD5;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Failed to request thumbnail for {assetPath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Cancel a thumbnail request
        /// </summary>
        public void CancelThumbnailRequest(string requestId)
        {
            if (string.IsNullOrEmpty(requestId))
                return;
            m_RequestManager.CancelRequest(requestId);
        }

        /// <summary>
        /// Internal thumbnail loading with multi-tier source detection and caching
        /// SEQUENTIAL: Disk cache → Network download (no LibraryManager/memory cache - removed for flat asset loading)
        /// </summary>
        private async Task<object> LoadThumbnailInternal(string catalogUid, string catalogType, string assetPath, string requestId,
            CancellationToken cancellationToken)
        {
            try
            {
                // STEP 1: Check disk cache first (primary storage)
                var md5Key = LibraryRequestKey.CreateAddressBased(RequestType.Thumbnail, catalogUid, assetPath);
                // The key is rebuilt from the same three inputs as in RequestThumbnailAsync, so it
                // matches the key the request was queued under. A zero-length hit counts as a miss
                // and goes to the network.
                var diskData = await m_DiskCacheManager.GetAsync(md5Key);
                if (diskData != null && diskData.Length > 0)
                {
                    OnCacheHit?.Invoke("Thumbnail", $"{catalogUid}:{assetPath}", diskData.Length);

                    return diskData; // Return raw bytes
                }

                // Disk cache and network are tried in order. Any bytes returned here are written
                // back so the next call stops at the disk step.
                var (imageData, imageVersion) = await LoadImageDataInternalWithType(catalogUid, assetPath, catalogType, cancellationToken);
                if (imageData != null && imageData.Length > 0)
                {
                    // The manifest version is stored with the entry next to the image version, so
                    // a later manifest change can mark this cached thumbnail stale. The entry
                    // expires after one day regardless.
                    int manifestVersion = GetManifestVersionFromLoadedManifest(catalogUid);
                    StoreToDiskCacheWithErrorHandling(md5Key, imageData,
                        TimeSpan.FromDays(1),
                        imageVersion, manifestVersion);
                    return imageData; // Return raw bytes as object
                }

                DLogger.LogWarning(this, $"[LibraryDataManager] No thumbnail data for {assetPath}");
                return null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error loading thumbnail for {assetPath}: {ex.Message}");
                // The exception is rethrown so the request manager sees the load fail. A null
                // return means only that no data was found.
                throw;
            }
        }

        /// <summary>
        /// Determine content-type from asset path with signature-based detection for .file extensions
        /// </summary>
        private string GetContentTypeFromAssetPath(string assetPath, byte[] thumbnailData = null)
        {
            if (string.IsNullOrEmpty(assetPath))
                return "application/octet-stream";

            // For .file extensions (used for graphics), try to detect actual format from data
            if (assetPath.EndsWith(".file", StringComparison.OrdinalIgnoreCase) && thumbnailData != null && thumbnailData.Length > 0)
            {
                // Signature detection runs only for ".file" paths that come with data. If it finds
                // nothing, the extension switch below still runs and maps ".file" to octet-stream.
                var detectedType = DetectContentTypeFromData(thumbnailData);
                if (detectedType != "application/octet-stream")
                {
                    return detectedType;
                }
            }

            // GetExtension returns an empty string for a path with no dot, which falls through to
            // octet-stream.
            var extension = System.IO.Path.GetExtension(assetPath).ToLowerInvariant();

            return extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".svg" => "image/svg+xml",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Detect content type from file signature/magic bytes
        /// </summary>
        private string DetectContentTypeFromData(byte[] data)
        {
            // Fewer than four bytes can match no signature below, so short or null data falls back
            // to octet-stream before any byte is indexed.
            if (data == null || data.Length < 4)
                return "application/octet-stream";

            // PNG: 89 50 4E 47
            if (data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
                return "image/png";

            // JPEG: FF D8 FF
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                return "image/jpeg";

            // GIF: 47 49 46 38
            if (data.Length >= 4 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
                return "image/gif";

            // WebP: RIFF....WEBP — intensive-oversample offscreen sprites travel as
            // WebP; without this the client stored them as octet-stream and Pixi's
            // Assets loader could not decode the asset at all.
            if (AtlasInfo.LooksLikeWebP(data))
                return "image/webp";

            // SVG: Look for XML signature (more complex detection)
            if (data.Length >= 5)
            {
                // At most the first 100 bytes are decoded and lowercased, so an SVG whose "<?xml"
                // or "<svg" marker appears later is not recognised here. Bytes that are not valid
                // UTF-8 decode to replacement characters and do not throw.
                var str = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 100)).ToLowerInvariant();
                if (str.Contains("<?xml") || str.Contains("<svg"))
                    return "image/svg+xml";
            }

            return "application/octet-stream";
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Enhanced disposal that ensures ALL timers are stopped and ALL requests are cancelled.
        /// Used for quit functionality to prevent background loading after the application closes.
        /// </summary>
        public void Dispose()
        {
            // Prevent double disposal
            if (m_IsDisposed)
            {
                DLogger.Log(this, "[LibraryDataManager] Already disposed - ignoring duplicate disposal");
                return;
            }

            DLogger.Log(this, "[LibraryDataManager] 🛑🛑🛑 STARTING DISPOSAL - STOPPING ALL TIMERS AND CANCELLING ALL REQUESTS 🛑🛑🛑");

            // STEP 1: Cancel all master cancellation tokens IMMEDIATELY
            try
            {
                // Cancel if not already cancelled
                if (m_MasterCancellationTokenSource != null && !m_MasterCancellationTokenSource.Token.IsCancellationRequested)
                {
                    m_MasterCancellationTokenSource.Cancel();
                    DLogger.Log(this, "[LibraryDataManager] ✅ STEP 1: All pending requests CANCELLED");
                }
                else
                {
                    DLogger.Log(this, "[LibraryDataManager] ⚠️ STEP 1: Master cancellation token already cancelled or null");
                }
            }
            catch (Exception cancellationEx)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ❌ STEP 1 FAILED: Error cancelling requests: {cancellationEx.Message}");
            }

            // STEP 2: Stop periodic logging timer
            try
            {
                // The timer is set to null so a second pass through this block takes the
                // already-stopped branch.
                if (m_StatusLogTimer != null)
                {
                    m_StatusLogTimer.Dispose();
                    m_StatusLogTimer = null;
                    DLogger.Log(this, "[LibraryDataManager] ✅ STEP 2: Periodic status timer STOPPED");
                }
                else
                {
                    DLogger.Log(this, "[LibraryDataManager] ⚠️ STEP 2: Status timer was already null");
                }
            }
            catch (Exception timerEx)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ❌ STEP 2 FAILED: Error stopping timer: {timerEx.Message}");
                // Continue with disposal even if this fails
            }

            // STEP 3: Dispose request manager (this will cancel tasks and wait for completion)
            try
            {
                if (m_RequestManager != null)
                {
                    // The request manager is disposed before the disk cache because queued
                    // thumbnail loads still read and write the disk cache.
                    m_RequestManager.Dispose();
                    DLogger.Log(this, "[LibraryDataManager] ✅ STEP 3: Request manager DISPOSED");
                }
                else
                {
                    DLogger.Log(this, "[LibraryDataManager] ⚠️ STEP 3: Request manager was already null");
                }
            }
            catch (Exception requestEx)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ❌ STEP 3 FAILED: Error disposing request manager: {requestEx.Message}");
                // Continue with disposal even if this fails
            }

            // STEP 4: Dispose disk cache manager
            try
            {
                if (m_DiskCacheManager != null)
                {
                    m_DiskCacheManager.Dispose();
                    DLogger.Log(this, "[LibraryDataManager] ✅ STEP 4: Disk cache manager DISPOSED");
                }
                else
                {
                    DLogger.Log(this, "[LibraryDataManager] ⚠️ STEP 4: Disk cache manager was already null");
                }
            }
            catch (Exception diskCacheEx)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ❌ STEP 4 FAILED: Error disposing disk cache manager: {diskCacheEx.Message}");
                // Continue with disposal even if this fails
            }

            // STEP 5: Dispose cancellation token source
            try
            {
                if (m_MasterCancellationTokenSource != null)
                {
                    // The source is disposed last because steps 1 and 3 may still observe its
                    // token. The field is left non-null, and the m_IsDisposed check keeps it from
                    // being disposed twice.
                    m_MasterCancellationTokenSource.Dispose();
                    DLogger.Log(this, "[LibraryDataManager] ✅ STEP 5: Master cancellation token DISPOSED");
                }
                else
                {
                    DLogger.Log(this, "[LibraryDataManager] ⚠️ STEP 5: Master cancellation token was already null");
                }
            }
            catch (Exception tokenEx)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ❌ STEP 5 FAILED: Error disposing cancellation token: {tokenEx.Message}");
                // Continue with disposal even if this fails
            }

            // The count is decremented only once per instance, because the early return above
            // stops a second Dispose.
            s_InstanceCount--;
            m_IsDisposed = true;
            DLogger.Log(this, $"[LDM_INSTANCE] LibraryDataManager disposed - InstanceId={m_InstanceId}, RemainingInstances={s_InstanceCount}");
        }

        #endregion

        /// <summary>
        /// Get a specific GameProject by UID using CatalogGameProjects API
        /// </summary>
        /// <param name="projectUid">GameProject UID to fetch</param>
        /// <returns>GameProject if found, null otherwise</returns>
        public async Task<CatalogsMgr.Models.GameProject> GetGameProjectByUidAsync(string projectUid)
        {
            try
            {
                // A null or empty uid returns null without touching the catalog API.
                if (string.IsNullOrEmpty(projectUid))
                    return null;
                // Get CatalogGameProjects API using ICatalogsMgrService
                var gameProjectsApi = m_LibraryManager.GetCatalogApi<CatalogsMgr.Models.GameProject>("projects");
                // Search for the specific project by UID
                var project = await gameProjectsApi.GetByUid(projectUid).ConfigureAwait(false);

                return project;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] GetGameProjectByUidAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Search for GameProjects with criteria (used for aggregating deltas from related projects)
        /// </summary>
        /// <param name="criteria">Search criteria</param>
        /// <returns>List of GameProjects matching criteria</returns>
        public async Task<List<CatalogsMgr.Models.GameProject>> SearchGameProjectsAsync(CatalogsMgr.GameProjectSearchCriteria criteria)
        {
            try
            {
                // Get CatalogGameProjects API using ICatalogsMgrService
                var gameProjectsApi = m_LibraryManager.GetCatalogApi<CatalogsMgr.Models.GameProject>("projects");
                // Search for projects matching criteria
                var searchResults = await gameProjectsApi.Search(criteria).ConfigureAwait(false);

                // A null result or null Items becomes an empty list, so callers never need a null
                // check.
                return searchResults?.Items ?? new List<CatalogsMgr.Models.GameProject>();
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SearchGameProjectsAsync error: {ex.Message}");
                return new List<CatalogsMgr.Models.GameProject>();
            }
        }

        /// <summary>
        /// Search for ImageCollections with criteria
        /// Used for discovering available image collections
        /// </summary>
        /// <param name="criteria">Search criteria</param>
        /// <returns>List of ImageCollections matching criteria</returns>
        public async Task<List<CatalogsMgr.Models.ImageCollection>> SearchImageCollectionsAsync(CatalogsMgr.ImageCollectionSearchCriteria criteria)
        {
            try
            {
                var api = m_LibraryManager.GetCatalogApi<CatalogsMgr.Models.ImageCollection>("imagecollections");
                var searchResults = await api.Search(criteria).ConfigureAwait(false);
                return searchResults?.Items ?? new List<CatalogsMgr.Models.ImageCollection>();
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SearchImageCollectionsAsync error: {ex.Message}");
                return new List<CatalogsMgr.Models.ImageCollection>();
            }
        }

        /// <summary>
        /// Get catalog manifest for loading assets - uses cached manifest if available
        /// </summary>
        /// <param name="catalogUid">Catalog UID to get manifest for</param>
        /// <param name="catalogType">Type of catalog: "gameproject" or "collection"</param>
        /// <returns>CatalogManifest with actual assets</returns>
        public async Task<CatalogsMgr.Models.CatalogManifest> GetAssetsManifestAsync(string catalogUid, string catalogType)
        {
            try
            {
                // LAZY LOADING: Load manifest on-demand if not already cached
                // Uses ConfigureAwait(false) to avoid deadlock on UI thread
                return await LoadAssetManifestInternal(catalogUid, catalogType, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] GetAssetsManifestAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Acquire a catalog grant for a project (ticket-and-poll pattern).
        /// Web equivalent: lib/CatalogAccess/CatalogAccess.php fetchUserProjects → /wl.authorized/.
        /// Each call creates a new grant with a fresh ticket — serialization into auth_session.xml
        /// is what makes the grant shareable across BGE instances.
        /// </summary>
        public async Task<CatalogsMgr.CatalogAccessGrant> AcquireProjectGrantAsync(string projectUid, string accessLevel, int durationSecs)
        {
            try
            {
              // Diagnostic: which server URL is the client currently talking to?
              // Catalog grant requests are server-specific; if server URL is missing
              // or wrong the server-side Check() will reject them as "not authorized
              // for this game-project". Log every attempt for visibility.
              string serverUrl = string.Empty;
              // Failing to read the server URL must not block the grant request, so the URL is
              // used for logging only.
              try { serverUrl = GetCurrentServerUrl(); } catch { /* diagnostic only */ }
            DLogger.Log(this, $"[LibraryDataManager] AcquireProjectGrantAsync: Requesting grant | projectUid='{projectUid}' accessLevel='{accessLevel}' durationSecs={durationSecs} server='{serverUrl}'");
                // The null-conditional covers a missing library manager as well as a missing API,
                // and both take the same null return.
                var gameProjectsApi = m_LibraryManager?.GetCatalogApi<CatalogsMgr.Models.GameProject>("projects");
                if (gameProjectsApi == null)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AcquireProjectGrantAsync: Catalog API is null (cannot request grant) | projectUid='{projectUid}' server='{serverUrl}'");
                    return null;
                }

                // The grant is returned unchanged and may be null. Callers decide whether to
                // retry.
                var grant = await gameProjectsApi.AcquireGrant(projectUid, accessLevel, durationSecs).ConfigureAwait(false);
            DLogger.Log(this, $"[LibraryDataManager] AcquireProjectGrantAsync: Response | projectUid='{projectUid}' grantNull={grant == null} server='{serverUrl}'");
                return grant;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] AcquireProjectGrantAsync error: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Apply a batch of grants captured in another BGE HttpClient. Idempotent:
        /// replaces the shared cache wholesale and notifies listeners so any in-flight
        /// catalog call retries with the inherited bearers.
        /// </summary>
        public void ApplyGrants(string serializedGrants)
        {
            try
            {
                // Errors are logged and not rethrown, so a malformed grant batch leaves callers
                // with no failure signal.
                m_LibraryManager.ApplyGrants(serializedGrants);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] ApplyGrants error: {ex.Message}");
            }
        }

        /// <summary>
        /// Add assets to a project's manifest (for project merge functionality)
        /// </summary>
        /// <param name="projectUid">Project UID to add assets to</param>
        /// <param name="externalAssetUIDs">List of asset UIDs to add</param>
        public async Task AddExternalAssetsToManifestAsync(string projectUid, List<string> externalAssetUIDs)
        {
            try
            {
                // Note: This is a placeholder method; it only logs the attempt
                DLogger.Log(this, $"[LibraryDataManager] AddExternalAssetsToManifestAsync: project={projectUid}, count={externalAssetUIDs?.Count ?? 0}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] AddExternalAssetsToManifestAsync error: {ex.Message}");
            }
        }
    }
}
