using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        /// <summary>
        /// Only the path "catalogs" is mapped to a cache key. Any other path logs a warning and
        /// returns null.
        /// </summary>
        [Obsolete("Internal only; UIs must not call - use specific RequestAsset methods instead")]
        public T GetCachedData<T>(string path) where T : class
        {
            // Legacy compatibility method - convert path to RequestType + Address
            if (path == "catalogs")
            {
                var key = GetCacheAddress(RequestType.CatalogHeaders, "", "");
                lock (m_CallbackLock)
                {
                    if (m_MemoryCache.TryGetValue(key, out var data))
                    {
                        // An entry of a type other than T comes back as null, the same as a
                        // missing entry.
                        return data as T;
                    }
                }
            }

            // For other paths, log warning about deprecated usage
            DLogger.LogWarning(this, $"[LibraryDataManager] GetCachedData called with legacy path '{path}' - consider using RequestAsset methods");

            return null;
        }

        /// <summary>
        /// Get cached folder manifest for a catalog - local cache only, no network request
        /// </summary>
        /// <param name="catalogUid">Catalog identifier</param>
        /// <returns>Folder manifest from local cache or null if not cached</returns>
        public LibraryFolderManifest GetCachedFolderManifest(string catalogUid)
        {
            if (string.IsNullOrEmpty(catalogUid))
                return null;

            // Check loaded manifests first
            lock (m_StateLock)
            {
                // A loaded manifest that has no folder manifest does not end the search. The
                // memory cache is still checked after it.
                if (m_LoadedManifests.TryGetValue(catalogUid, out var project))
                {
                    if (project?.FolderManifest != null)
                    {
                        return project.FolderManifest;
                    }
                }
            }

            // Check memory cache by address
            lock (m_CallbackLock)
            {
                // A folder manifest may be cached under the bare catalog address or under the
                // folders file name. The bare address is checked first, so it wins when both are
                // present.
                var candidateAddresses = new[] { string.Empty, FOLDERS_MANIFEST_FILENAME };
                foreach (var addr in candidateAddresses)
                {
                    var diskCacheKey = GetCacheAddress(RequestType.FolderManifest, catalogUid, addr);
                    if (m_MemoryCache.TryGetValue(diskCacheKey, out var cached) && cached != null)
                    {
                        if (cached is LibraryFolderManifest manifest)
                        {
                            return manifest;
                        }
                        else if (cached is byte[] bytes)
                        {
                            // A byte array entry is deserialized again on every call and is not
                            // put back into the cache as a manifest.
                            return DeserializeFolderManifest(bytes);
                        }
                    }
                }
            }

            return null; // Not in cache
        }

        /// <summary>
        /// Get cached catalog headers - local cache only, no network request
        /// </summary>
        /// <returns>Catalog headers from local cache or null if not cached</returns>
        public List<CatalogHeaderInfo> GetCachedCatalogHeaders()
        {
            var requestKey = GetCacheAddress(RequestType.CatalogHeaders, "", "");

            // Check memory cache
            lock (m_CallbackLock)
            {
                if (m_MemoryCache.TryGetValue(requestKey, out var cached))
                {
                    // The headers are returned by reference from the cache, so a caller that
                    // changes the list changes the cached copy.
                    return cached as List<CatalogHeaderInfo>;
                }
            }

            return null; // Not in cache
        }

        /// <summary>
        /// Get cached project manifest for a catalog - local cache only, no network request
        /// </summary>
        /// <param name="catalogUid">Catalog identifier</param>
        /// <returns>Project manifest from local cache or null if not cached</returns>
        [Obsolete("Internal only; UIs must not call")]
        public async Task<ProjectManifestData> GetCachedProjectManifestAsync(string catalogUid)
        {
            if (string.IsNullOrEmpty(catalogUid))
                return null;

            // Check memory cache first
            lock (m_StateLock)
            {
                // A catalog with a loaded entry that is null returns null, the same as a missing
                // one. The method never awaits, so the task is already complete when it returns.
                if (m_LoadedManifests.TryGetValue(catalogUid, out var manifest))
                {
                    return manifest;
                }
            }

            return null; // Not in cache
        }

        /// <summary>
        /// Like GetCachedData, this handles only the path "catalogs", and cascadeToChildren is
        /// never read. Any other path returns false.
        /// </summary>
        private bool InvalidateCache(string path, bool cascadeToChildren = false)
        {
            // Legacy compatibility method - convert path-based invalidation to address-based
            if (path == "catalogs")
            {
                var key = GetCacheAddress(RequestType.CatalogHeaders, "", "");
                lock (m_CallbackLock)
                {
                    // The return value tells whether an entry was actually removed.
                    return m_MemoryCache.Remove(key);
                }
            }

            // For other paths, we can't reliably convert them to addresses
            // Log this as a deprecated and unreliable operation
            DLogger.LogWarning(this, $"[LibraryDataManager] InvalidateCache called with legacy path '{path}' - consider using specific cache invalidation methods");

            return false;
        }

        public LibraryDataManagerStats GetStats()
        {
            // Minimal cache statistics - no network
            lock (m_StateLock)
            {
                var requestManagerStats = m_RequestManager.GetStats();
                var dataTreeStats = new DataTreeStats
                {
                    TotalNodes = 0, // Minimal stats only - no tree complexity
                    RootNodes = 0,
                    LoadedNodes = 0,
                    StaleNodes = 0,
                    ExpiredNodes = 0,
                    ErrorNodes = 0,
                    TotalNodesCreated = 0,
                    TotalNodesInvalidated = 0,
                    TotalNodesRemoved = 0
                };

                return new LibraryDataManagerStats
                {
                    RequestManagerStats = requestManagerStats,
                    DataTreeStats = dataTreeStats,
                    IsInitialized = m_IsInitialized,
                    LoadedManifestsCount = m_LoadedManifests.Count,
                    VisualAssetQueuesCount = m_VisualAssetQueues.Count,
                    VisibleAssetsCount = m_VisibleAssetPaths.Count
                };
            }
        }

        /// <summary>
        /// Only the loaded manifest is dropped. Memory and disk cache entries for the same catalog
        /// stay in place.
        /// </summary>
        private void InvalidateLoadedManifest(string catalogUid)
        {
            if (string.IsNullOrEmpty(catalogUid)) return;

            lock (m_StateLock)
            {
                m_LoadedManifests.Remove(catalogUid);
            }
        }

        private async Task InvalidateFoldersJsonCacheAsync(string catalogUid)
        {
            if (string.IsNullOrEmpty(catalogUid)) return;

            var cacheKey = LibraryRequestKey.CreateAddressBased(
                RequestType.FolderManifest,
                catalogUid,
                FOLDERS_MANIFEST_FILENAME);

            // Remove from memory cache
            lock (m_CallbackLock)
            {
                // The memory entry is removed under the callback lock. The disk removal is awaited
                // outside it, so no lock is held across the await.
                RemoveFromMemoryCache(cacheKey);
            }

            // Remove from disk cache
            await m_DiskCacheManager.RemoveAsync(cacheKey);
        }

        private async Task InvalidateAssetManifestCacheAsync(string catalogUid)
        {
            if (string.IsNullOrEmpty(catalogUid)) return;

            // Remove the loaded manifest from memory
            InvalidateLoadedManifest(catalogUid);

            // Remove from disk cache too
            var cacheKey = LibraryRequestKey.CreateAddressBased(
                RequestType.AssetManifest,
                catalogUid,
                "manifest.json");

            // Remove from memory cache
            lock (m_CallbackLock)
            {
                var addr = GetCacheAddress(RequestType.AssetManifest, catalogUid, "manifest.json");
                m_MemoryCache.Remove(addr);
            }

            // Remove from disk cache
            await m_DiskCacheManager.RemoveAsync(cacheKey);
        }

        /// <summary>
        /// Rename a catalog using LibraryManagerService direct network call
        /// </summary>
        /// <param name="catalogUid">The UID of the catalog to rename</param>
        /// <param name="catalogType">Type of catalog to rename</param>
        /// <param name="newName">New name for the catalog</param>
        /// <param name="requestId">Optional request correlation ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if rename succeeded, false otherwise</returns>
        public async Task<bool> RenameCatalogEntryAsync(string catalogUid, string catalogType, string newName,
            string requestId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // A successful rename drops only the loaded manifest. The catalog headers in the
                // memory cache keep the old name until they are refreshed.
                var success = await m_LibraryManager.RenameCatalogEntryAsync(catalogUid, catalogType, newName).ConfigureAwait(false);

                if (success)
                {
                    // Invalidate cache after successful rename
                    InvalidateLoadedManifest(catalogUid);
                }

                return success;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] RenameCatalogEntryAsync failed for '{catalogUid}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rename a folder within a catalog using LibraryManagerService direct network call
        /// </summary>
        /// <param name="catalogUid">Catalog UID containing the folder</param>
        /// <param name="catalogType">Type of catalog</param>
        /// <param name="folderId">ID of the folder to rename</param>
        /// <param name="newName">New name for the folder</param>
        /// <param name="requestId">Optional request correlation ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if rename succeeded, false otherwise</returns>
        public async Task<bool> RenameFolderAsync(string catalogUid, string catalogType, string folderId, string newName,
            string requestId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Only the loaded manifest is dropped after a folder rename. The cached folder
                // manifest entries are left as they are.
                var success = await m_LibraryManager.RenameFolderAsync(catalogUid, catalogType, folderId, newName).ConfigureAwait(false);

                if (success)
                {
                    // Invalidate cache after successful rename
                    InvalidateLoadedManifest(catalogUid);
                }

                return success;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] RenameFolderAsync failed for '{folderId}' in '{catalogUid}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Move an asset to a different folder using LibraryManagerService direct network call
        /// </summary>
        /// <param name="catalogUid">Catalog UID containing the asset</param>
        /// <param name="catalogType">Type of catalog</param>
        /// <param name="assetId">ID of the asset to move</param>
        /// <param name="targetFolderId">ID of target folder (empty for root)</param>
        /// <param name="requestId">Optional request correlation ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if move succeeded, false otherwise</returns>
        public async Task<bool> MoveAssetToFolderAsync(string catalogUid, string catalogType, string assetId, string targetFolderId,
            string requestId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var assetIds = new List<string> { assetId };
                // No local cache is changed after an asset move, so cached folder manifests keep
                // the old location until they are reloaded.
                var success = await m_LibraryManager.MoveAssetToFolderAsync(catalogUid, catalogType, assetIds, targetFolderId).ConfigureAwait(false);

                return success;
            }
            catch (Exception ex)
            {
                // The full exception is logged here, while the other operations log only its
                // message.
                DLogger.LogError(this, $"[LibraryDataManager] MoveAssetToFolderAsync failed for '{assetId}' → '{targetFolderId}' in '{catalogUid}': {ex}");
                return false;
            }
        }

        /// <summary>
        /// Move a folder to a different parent using LibraryManagerService direct network call
        /// </summary>
        /// <param name="catalogUid">Catalog UID containing the folder</param>
        /// <param name="catalogType">Type of catalog</param>
        /// <param name="folderId">ID of the folder to move</param>
        /// <param name="targetParentFolderId">ID of target parent folder (empty for root)</param>
        /// <param name="requestId">Optional request correlation ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if move succeeded, false otherwise</returns>
        public async Task<bool> MoveFolderAsync(string catalogUid, string catalogType, string folderId, string targetParentFolderId,
            string requestId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var success = await m_LibraryManager.MoveFolderAsync(catalogUid, catalogType, folderId, targetParentFolderId).ConfigureAwait(false);
                // Only a successful server move touches local state. A failed or throwing move
                // leaves the loaded manifest unchanged.
                if (success)
                {
                    // Update the in-memory manifest entry in place and write the folder
                    // manifest through to the disk cache under the same lock, so
                    // m_LoadedManifests and the disk _folders.json stay consistent.
                    lock (m_StateLock)
                    {
                        if (m_LoadedManifests.TryGetValue(catalogUid, out var manifest)
                            && manifest != null
                            && manifest.FolderManifest != null
                            && manifest.FolderManifest.folders != null)
                        {
                            var folders = manifest.FolderManifest.folders;
                            // Folder IDs are compared without regard to case, and only the first
                            // match is updated. If the folder is not in the loaded manifest, the
                            // manifest is still written back unchanged.
                            for (int i = 0; i < folders.Count; i++)
                            {
                                var f = folders[i];
                                if (f != null && string.Equals(f.FolderUid, folderId, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    f.ParentFolderUid = targetParentFolderId;
                                    f.ModifiedAt = DateTime.UtcNow;
                                    break;
                                }
                            }
                            try
                            {
                                // This key is built without a file name, unlike the one in
                                // InvalidateFoldersJsonCacheAsync, which uses
                                // FOLDERS_MANIFEST_FILENAME. GetCachedFolderManifest checks both
                                // addresses for that reason.
                                var foldersCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.FolderManifest, catalogUid);
                                // The manifest is serialized inside the lock so that no concurrent
                                // change to the folder list can interleave with the write.
                                var json = Newtonsoft.Json.JsonConvert.SerializeObject(manifest.FolderManifest, Newtonsoft.Json.Formatting.Indented);
                                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                                // The store is not awaited, so the lock is held only while the
                                // JSON is serialized. The catch below sees only synchronous
                                // exceptions, and disk errors are left to the store's own
                                // handling.
                                _ = StoreToDiskCacheWithErrorHandling(foldersCacheKey, bytes, null, 0, 0);
                            }
                            catch (Exception diskEx)
                            {
                                DLogger.LogWarning(this, $"[LibraryDataManager] Failed to write-through _folders.json to disk cache: {diskEx.Message}");
                            }
                        }
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] MoveFolderAsync failed for '{folderId}' → '{targetParentFolderId}' in '{catalogUid}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Upload an asset file to a catalog using LibraryManagerService direct network call
        /// </summary>
        /// <param name="targetCatalogId">Target catalog identifier</param>
        /// <param name="targetCatalogType">Target catalog type</param>
        /// <param name="fileBytes">File content as byte array</param>
        /// <param name="fileName">File name with extension</param>
        /// <param name="assetType">Asset type identifier</param>
        /// <param name="existingAssetNames">Existing asset names for conflict resolution</param>
        /// <param name="requestId">Optional request correlation ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Server asset ID for the uploaded asset, or null if upload failed</returns>
        public async Task<string> UploadAssetAsync(string targetCatalogId, string targetCatalogType,
            byte[] fileBytes, string fileName, string assetType,
            IEnumerable<string> existingAssetNames = null,
            string requestId = null,
            CancellationToken cancellationToken = default)
        {
            // This overload passes a null target folder, which the upload paths treat as the root
            // because they use an empty string in its place.
            return await UploadAssetAsync(targetCatalogId, targetCatalogType, fileBytes, fileName, assetType, existingAssetNames, requestId, null, cancellationToken);
        }

        /// <summary>
        /// Upload an asset file to a catalog using LibraryManagerService direct network call
        /// </summary>
        /// <param name="targetCatalogId">Target catalog identifier</param>
        /// <param name="targetCatalogType">Target catalog type</param>
        /// <param name="fileBytes">File content as byte array</param>
        /// <param name="fileName">File name with extension</param>
        /// <param name="assetType">Asset type identifier</param>
        /// <param name="existingAssetNames">Existing asset names for conflict resolution</param>
        /// <param name="requestId">Optional request correlation ID</param>
        /// <param name="targetFolderId">Target folder ID (optional)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Server asset ID for the uploaded asset, or null if upload failed</returns>
        public async Task<string> UploadAssetAsync(string targetCatalogId, string targetCatalogType,
            byte[] fileBytes, string fileName, string assetType,
            IEnumerable<string> existingAssetNames, string requestId, string targetFolderId,
            CancellationToken cancellationToken = default)
        {
            // Any exception anywhere in the upload, including one from a cache store, makes the
            // method log the error and return null.
            try
            {
                // Without an available catalog system, the method returns null before any cache
                // entry is written.
                if (m_LibraryManager == null || !m_LibraryManager.IsCatalogSystemAvailable)
                {
                    DLogger.LogError(this, "[LibraryDataManager] CatalogSystem not available for upload");
                    return null;
                }

                if (string.IsNullOrEmpty(targetCatalogType))
                {
                    // When no catalog type is given, it is looked up from the cached headers. An
                    // unknown catalog yields an empty string, which matches none of the branches
                    // below, so the file goes through the plain upload.
                    targetCatalogType = GetCatalogTypeFromHeaders(targetCatalogId) ?? string.Empty;
                }

                // The stopwatches only mark time for the log lines. No timeout depends on them.
                var uploadSw = Stopwatch.StartNew();
                DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD_T0 START");

                // Detect image envelope upload conditions
                bool isProjectCatalog = string.Equals(targetCatalogType, "gameproject", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(targetCatalogType, "projects", StringComparison.OrdinalIgnoreCase);
                bool isImageCollection = string.Equals(targetCatalogType, "imagecollection", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(targetCatalogType, "imagecollections", StringComparison.OrdinalIgnoreCase);
                // Envelope upload applies only to "images" or "html" assets going into a project
                // or image-collection catalog. Every other combination falls through to the symbol
                // branch or to the plain upload branch.
                bool useEnvelopeUpload = (isProjectCatalog || isImageCollection) &&
                                         (string.Equals(assetType, "images", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(assetType, "html", StringComparison.OrdinalIgnoreCase));
                bool isHtml = string.Equals(assetType, "html", StringComparison.OrdinalIgnoreCase);

                // Route image uploads by catalog type
                // - projects/gameproject → no catalog type hint (null)
                // - imagecollection/imagecollections → catalog type hint "imagecollection"
                string catalogTypeHint = isImageCollection ? "imagecollection" : null;

                string serverAssetId;
                string envelopeId = null;

                // Branch: Envelope upload path for project images
                if (useEnvelopeUpload)
                {
                    if (!EnsureAssetsApiAvailable())
                    {
                        DLogger.LogError(this, "[LibraryDataManager] AssetsApi not available for envelope upload");
                        return null;
                    }
                    
                    // Step 1: Build envelope and original asset paths
                    envelopeId = Guid.NewGuid().ToString("N");

                    // Determine original extension - use fileName extension
                    var originalExt = System.IO.Path.GetExtension(fileName);
                    if (string.IsNullOrEmpty(originalExt))
                    {
                        // A file name without an extension gets ".png" as its original extension.
                        // HTML ignores this value because its original path is built by
                        // EnvelopePaths.
                        originalExt = ".png"; // Default for images
                    }

                    // Step 2: Build paths explicitly for clarity and correctness
                    // Original asset path: assets/{envelopeId}/original.{ext} (HTML: original.html)
                    var originalAssetPath = isHtml
                        ? EnvelopePaths.ComposeHtmlOriginalAssetPath(envelopeId)
                        : $"assets/{envelopeId}/original{originalExt}";

                    // Envelope asset path: assets/{envelopeId}/envelope.json or .html (HTML)
                    var envelopeAssetPath = isHtml
                        ? EnvelopePaths.ComposeHtmlEnvelopePath(envelopeId)
                        : m_LibraryManager.ComposeImageEnvelopePath(envelopeId);

                    // serverAssetId must be the envelope path (terminal path) for proper UI navigation and indexing
                    serverAssetId = envelopeAssetPath;

                    // Step 3: Cache original bytes and envelope metadata BEFORE backend operations
                    try
                    {
                        var originalCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, targetCatalogId, originalAssetPath);
                        var originalSw = Stopwatch.StartNew();
                        DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD_CALL STORE_CACHE original");
                        await m_DiskCacheManager.StoreAsync(originalCacheKey, fileBytes);

                        // Create envelope JSON and cache it
                        var envelopeJson = isHtml
                            ? EnvelopeUtility.Serialize(EnvelopeUtility.CreateHtmlEnvelope(envelopeId, fileName, originalAssetPath, fileBytes.Length, "", targetCatalogId), true)
                            : m_LibraryManager.CreateAndSerializeImageEnvelope(envelopeId, fileName, originalAssetPath, fileBytes.Length, "", targetCatalogId);
                        var envBytes = System.Text.Encoding.UTF8.GetBytes(envelopeJson);

                        // The envelope bytes are stored under both the Thumbnail and the RawBytes
                        // keys for the same envelope path. A thumbnail request for the envelope
                        // therefore reads the envelope JSON itself.
                        var thumbCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.Thumbnail, targetCatalogId, envelopeAssetPath);
                        var thumbSw = Stopwatch.StartNew();
                        DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD_CALL STORE_CACHE thumb_env");
                        await m_DiskCacheManager.StoreAsync(thumbCacheKey, envBytes);

                        var rawCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, targetCatalogId, envelopeAssetPath);
                        var rawSw = Stopwatch.StartNew();
                        DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD_CALL STORE_CACHE raw_env");
                        await m_DiskCacheManager.StoreAsync(rawCacheKey, envBytes);

                        // Step 4: Upload original and envelope to backend (serialized to avoid CommunicationObjectFaultedException)
                        var __t_save_orig = Stopwatch.StartNew();
                        DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD CALL SAVE_ORIGINAL (serialized)");

                        // The original and the envelope are saved in the background and this task
                        // is not awaited, so the method returns the envelope path while both saves
                        // may still be running. The envelope save starts only after the original
                        // save finishes, so two saves never overlap on the same channel. Failures
                        // are only logged and never reach the caller.
                        SerializedSaveAsync(targetCatalogId, originalAssetPath, fileBytes, "UploadAsset_Original", 3, catalogTypeHint)
                            .ContinueWith(async t =>
                            {
                                var ms = __t_save_orig.ElapsedMilliseconds;
                                if (t.IsFaulted)
                                {
                                    var msg = t.Exception?.GetBaseException()?.Message;
                                    DLogger.LogError(this, $"[LibraryDataManager] LDM_UPLOAD SAVE_ORIGINAL failed elapsedMs={ms}: {msg}");
                                }
                                else
                                {
                                    DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD SAVE_ORIGINAL done elapsedMs={ms}");
                                    // Apply response immediately on background thread (just cache store)
                                    if (t.Status == TaskStatus.RanToCompletion)
                                    {
                                        // The save result is applied only when the original save
                                        // ran to completion. A canceled save skips this step but
                                        // still goes on to save the envelope.
                                        await ApplyUploadSaveResultAsync(targetCatalogId, originalAssetPath, fileBytes, t.Result, catalogTypeHint).ConfigureAwait(false);
                                    }

                                    var __t_save_env = Stopwatch.StartNew();
                                    DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD CALL SAVE_ENVELOPE (serialized)");
                                    try
                                    {
                                        // The envelope save waits for the original save, so the
                                        // server receives the envelope only after the file it
                                        // points to has been sent.
                                        var envSaveResp = await SerializedSaveAsync(targetCatalogId, envelopeAssetPath, envBytes, "UploadAsset_Envelope", 3, catalogTypeHint).ConfigureAwait(false);
                                        DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD SAVE_ENVELOPE done elapsedMs={__t_save_env.ElapsedMilliseconds}");
                                        // Apply response immediately on background thread (just cache store)
                                        await ApplyUploadSaveResultAsync(targetCatalogId, envelopeAssetPath, envBytes, envSaveResp, catalogTypeHint).ConfigureAwait(false);

                                        // Add the envelope to the _folders.json manifest after both saves completed
                                        try
                                        {
                                            string displayName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                                            // The folder manifest entry is added only after the
                                            // envelope save returns without throwing. A failure
                                            // here is logged as non-fatal, and the uploaded asset
                                            // stays on the server without a folder listing.
                                            await m_LibraryManager.AddImageEnvelopeToFolderManifestAsync(
                                                targetCatalogId, envelopeAssetPath, targetFolderId ?? string.Empty, displayName).ConfigureAwait(false);
                                            DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD folder manifest updated with displayName='{displayName}'");
                                        }
                                        catch (Exception ex)
                                        {
                                            DLogger.LogWarning(this, $"[LibraryDataManager] LDM_UPLOAD folder manifest update failed (non-fatal): {ex.Message}");
                                        }
                                    }
                                    catch (Exception envEx)
                                    {
                                        DLogger.LogError(this, $"[LibraryDataManager] LDM_UPLOAD SAVE_ENVELOPE failed elapsedMs={__t_save_env.ElapsedMilliseconds}: {envEx.Message}");
                                    }
                                }
                            }, TaskScheduler.Default);
                        // The backend saves continue in the background; the envelope path is returned
                        // so the UI can navigate to the asset page.
                    }
                    catch (Exception envEx)
                    {
                        DLogger.LogError(this, $"[LibraryDataManager] Upload sequence failed for '{fileName}' to '{targetCatalogId}': {envEx.Message}");
                    }
                }
                else
                {
                    // SVG to Symbol upload - only for project or image collection catalogs with symbols type
                    var isSvgFile = fileName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
                    // This comparison is case-sensitive, while the other type checks in this
                    // method ignore case.
                    var isSymbolsType = assetType == "symbols";
                    // Symbol handling requires all three conditions: an .svg file name, a project
                    // or image-collection catalog, and the exact, case-sensitive asset type
                    // "symbols". An .svg file sent as "images" to such a catalog takes the
                    // envelope path above instead.
                    if (isSvgFile && (isProjectCatalog || isImageCollection) && isSymbolsType)
                    {
                        {
                            var sw = Stopwatch.StartNew();
                            DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD_CALL UPLOAD_SVG_ENVELOPE");
                        }
                        // This repeats the image-collection check made above. It picks the branch
                        // that builds the envelope locally.
                        var isSvgImageCollection = string.Equals(targetCatalogType, "imagecollection", StringComparison.OrdinalIgnoreCase)
                                                  || string.Equals(targetCatalogType, "imagecollections", StringComparison.OrdinalIgnoreCase);

                        string svgEnvelopePath;
                        byte[] svgEnvBytes;
                        if (isSvgImageCollection)
                        {
                            var svgEnvelopeId = Guid.NewGuid().ToString("N");
                            // In this branch envelopeId holds the original file's asset path, not
                            // the bare ID. The rendition, the cache key and the save below all use
                            // that path.
                            envelopeId = $"assets/{svgEnvelopeId}/original.svg";
                            svgEnvelopePath = EnvelopePaths.ComposeSymbolEnvelopePath(svgEnvelopeId);
                            var svgEnvelopeJson = JsonConvert.SerializeObject(new
                            {
                                id = svgEnvelopeId,
                                type = "symbol",
                                version = 1,
                                name = System.IO.Path.GetFileNameWithoutExtension(fileName),
                                description = "",
                                tags = new string[0],
                                dateAdded = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                stub = "",
                                catalog = targetCatalogId,
                                renditions = new object[]
                                {
                                    new
                                    {
                                        name = "original",
                                        mimeType = "image/svg+xml",
                                        fileExtension = "svg",
                                        size = fileBytes.Length,
                                        asset = envelopeId
                                    }
                                }
                            }, Formatting.Indented);
                            svgEnvBytes = Encoding.UTF8.GetBytes(svgEnvelopeJson);

                            var svgOrigKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, targetCatalogId, envelopeId);
                            // The original bytes and the envelope are cached before the server
                            // saves, as in the image path.
                            await m_DiskCacheManager.StoreAsync(svgOrigKey, fileBytes);
                            var svgThumbKey = LibraryRequestKey.CreateAddressBased(RequestType.Thumbnail, targetCatalogId, svgEnvelopePath);
                            await m_DiskCacheManager.StoreAsync(svgThumbKey, svgEnvBytes);
                            var svgRawKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, targetCatalogId, svgEnvelopePath);
                            await m_DiskCacheManager.StoreAsync(svgRawKey, svgEnvBytes);

                            // Unlike the image path, these saves are awaited in order: original,
                            // then envelope, then folder manifest. The method returns only after
                            // all of them, and a save that throws fails the whole upload through
                            // the outer catch, so the caller gets null.
                            var svgOrigResp = await SerializedSaveAsync(targetCatalogId, envelopeId, fileBytes, "UploadSvg_Original", 3, catalogTypeHint).ConfigureAwait(false);
                            await ApplyUploadSaveResultAsync(targetCatalogId, envelopeId, fileBytes, svgOrigResp, catalogTypeHint).ConfigureAwait(false);
                            var svgEnvResp = await SerializedSaveAsync(targetCatalogId, svgEnvelopePath, svgEnvBytes, "UploadSvg_Envelope", 3, catalogTypeHint).ConfigureAwait(false);
                            await ApplyUploadSaveResultAsync(targetCatalogId, svgEnvelopePath, svgEnvBytes, svgEnvResp, catalogTypeHint).ConfigureAwait(false);

                            try
                            {
                                await m_LibraryManager.AddImageEnvelopeToFolderManifestAsync(
                                    targetCatalogId, svgEnvelopePath, targetFolderId ?? string.Empty,
                                    System.IO.Path.GetFileNameWithoutExtension(fileName)).ConfigureAwait(false);
                            }
                            catch (Exception mEx)
                            {
                                DLogger.LogWarning(this, $"[LibraryDataManager] Failed to add SVG envelope to folder manifest (non-fatal): {mEx.Message}");
                            }

                            serverAssetId = svgEnvelopePath;
                        }
                        else
                        {
                            // For project catalogs the service performs the whole symbol upload.
                            // The cache seeding below rebuilds a smaller envelope locally from the
                            // returned path, so the cached JSON can differ from what the server
                            // stored.
                            serverAssetId = await m_LibraryManager.UploadSvgToProjectEnvelopeAsync(targetCatalogId, fileBytes, fileName, targetFolderId ?? string.Empty, catalogTypeHint).ConfigureAwait(false);

                            // The cache is seeded only when the service returned a path and file
                            // bytes exist. A failed seed is logged, and the returned ID is
                            // unchanged.
                            if (!string.IsNullOrEmpty(serverAssetId) && fileBytes != null)
                            {
                                try
                                {
                                    var svgEnvId = EnvelopePaths.ExtractEnvelopeId(serverAssetId);
                                    // The original's path is derived from the envelope ID found in
                                    // the returned path and always uses the .svg extension.
                                    envelopeId = $"assets/{svgEnvId}/original.svg";
                                    var svgOrigKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, targetCatalogId, envelopeId);
                                    await m_DiskCacheManager.StoreAsync(svgOrigKey, fileBytes);
                                    var svgEnvJson = new
                                    {
                                        id = svgEnvId,
                                        type = "symbol",
                                        version = 1,
                                        name = System.IO.Path.GetFileNameWithoutExtension(fileName),
                                        renditions = new object[]
                                        {
                                            new { name = "original", mimeType = "image/svg+xml", fileExtension = "svg", size = fileBytes.Length, asset = envelopeId }
                                        }
                                    };
                                    svgEnvBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(svgEnvJson));
                                    var svgThumbKey = LibraryRequestKey.CreateAddressBased(RequestType.Thumbnail, targetCatalogId, serverAssetId);
                                    await m_DiskCacheManager.StoreAsync(svgThumbKey, svgEnvBytes);
                                    var svgRawKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, targetCatalogId, serverAssetId);
                                    await m_DiskCacheManager.StoreAsync(svgRawKey, svgEnvBytes);
                                }
                                catch (Exception cacheEx)
                                {
                                    DLogger.LogWarning(this, $"[LibraryDataManager] SVG cache seeding failed (non-fatal): {cacheEx.Message}");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Regular asset upload path - use LibraryManagerService direct method
                        {
                            var sw = Stopwatch.StartNew();
                            DLogger.Log(this, $"[LibraryDataManager] LDM_UPLOAD_CALL UPLOAD_RAW");
                        }
                        // A null list of existing names is sent as an empty list, so the service
                        // always receives a list.
                        serverAssetId = await m_LibraryManager.UploadFileToCatalogAsync(
                        targetCatalogId,
                        targetCatalogType,
                        fileBytes,
                        fileName,
                        assetType,
                        existingAssetNames?.ToList() ?? new List<string>()).ConfigureAwait(false);
                    }
                }

                // If upload succeeded, seed the RawBytes cache with the uploaded bytes and invalidate local caches.
                if (envelopeId == null && !string.IsNullOrEmpty(serverAssetId) && !serverAssetId.EndsWith(".file", StringComparison.OrdinalIgnoreCase) && fileBytes != null)
                {
                    await SaveBytesToCacheAndInvalidateAsync(targetCatalogId, serverAssetId, fileBytes).ConfigureAwait(false);
                }

                // The return value is null or empty on failure. The envelope branch returns its
                // path even when the local caching above failed.
                return serverAssetId;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] UploadAssetAsync failed for '{fileName}' to '{targetCatalogId}': {ex.Message}");
                return null;
            }
        }
    }
}
