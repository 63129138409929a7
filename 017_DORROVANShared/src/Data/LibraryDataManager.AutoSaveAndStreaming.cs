using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Main library data management system that handles all async requests including server operations
    /// Supports library streaming with event callbacks and autosave functionality
    /// </summary>
    public partial class LibraryDataManager : ILibraryDataManager
    {
        /// <summary>
        /// Update cache immediately after successful auto-save to prevent stale data access
        /// </summary>
        private async Task UpdateCacheAfterAutoSave(string catalogUid, string assetPath, byte[] newAssetBytes, AssetInfo serverResult)
        {
            // Any failure here is logged and rethrown, so AutoSaveBytesAsync sees it and may fall
            // back to a conservative save, while ApplyUploadSaveResultAsync swallows it as
            // non-fatal.
            try
            {
                // Use the authoritative asset version returned by the server.
                // Do not predict a version from manifest.version + 1.
                var newAssetVersion = serverResult.Version > 0
                    ? serverResult.Version
                    : GetManifestVersionFromLoadedManifest(catalogUid) + 1;
                // The manifest version is set equal to the asset version, so one autosave moves
                // both to the same number; e.g. a server asset version of 12 makes the manifest
                // version 12 as well, and the disk entry below stores 12 for both.
                var newManifestVersion = newAssetVersion;
                // Zero or negative server timestamps are replaced with the local clock in Unix
                // seconds, so the asset never gets a zero LastModified.
                var newLastModified = serverResult.LastModified > 0
                    ? serverResult.LastModified
                    : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // An empty store path means "keep the existing one"; the updates below only
                // overwrite StorePath when this is non-empty, but a newly added asset entry is
                // created with the empty value.
                var newStorePath = !string.IsNullOrEmpty(serverResult.StorePath)
                    ? serverResult.StorePath
                    : "";

                // 1. Update RawBytes cache (asset data)
                var assetKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                
                // The in-memory bytes are swapped before the disk write, so readers holding the
                // same lock see new data even while the disk store is still running or if it
                // throws.
                lock (m_CallbackLock)
                {
                    var addressKey = GetCacheAddress(RequestType.RawBytes, catalogUid, assetPath);
                    m_MemoryCache[addressKey] = newAssetBytes;
                }
                
                await m_DiskCacheManager.StoreAsync(assetKey, newAssetBytes, TimeSpan.FromDays(30),
                    version: newAssetVersion,
                    manifestVersion: newManifestVersion);

                // 2. Update CatalogHierarchicalAssets cache (manifest)
                var manifestKey = LibraryRequestKey.CreateAddressBased(RequestType.AssetManifest, catalogUid, "manifest.json");
                var manifestAddress = GetCacheAddress(RequestType.AssetManifest, catalogUid, "manifest.json");

                // Update CatalogHierarchicalAssets asset version and modification date
                // Use single lock block with quick memory serialization to minimize latency
                CatalogManifest updatedManifest = null;
                byte[] manifestBytes = null;
                lock (m_CallbackLock)
                {
                    // Only a manifest already present in memory and of type CatalogManifest is
                    // patched; if it is absent, the disk copy of the manifest is left as it was
                    // and only m_LoadedManifests is updated below.
                    if (m_MemoryCache.TryGetValue(manifestAddress, out var cachedManifest) && cachedManifest is CatalogManifest manifest)
                    {
                        // Update the specific asset's version and modification date — only if not older
                        var assetToUpdate = manifest.OwnAssets.FirstOrDefault(a => a.AssetPath == assetPath);
                        if (assetToUpdate != null)
                        {
                            // Equal versions still overwrite, so a repeated save with the same
                            // server version refreshes LastModified and StorePath; only a strictly
                            // older version is ignored.
                            if (newAssetVersion >= assetToUpdate.Version)
                            {
                                assetToUpdate.Version = newAssetVersion;
                                assetToUpdate.LastModified = newLastModified;
                                if (!string.IsNullOrEmpty(newStorePath))
                                    assetToUpdate.StorePath = newStorePath;
                            }
                        }
                        else
                        {
                            // Add the new asset so its version is immediately visible
                            manifest.OwnAssets.Add(new AssetInfo
                            {
                                AssetPath = assetPath,
                                Version   = newAssetVersion,
                                StorePath = newStorePath,
                                LastModified = newLastModified
                            });
                        }

                        // Update manifest version only if newer (prevents downgrade)
                        if (newManifestVersion > manifest.Version)
                        {
                            manifest.Version = newManifestVersion;
                        }

                        // Touch manifest modification timestamp so downstream HEAD checks know it changed
                        manifest.LastModifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                        // Serialising inside the lock captures a consistent snapshot of the shared
                        // manifest object, which other threads may mutate once the lock is
                        // released.
                        updatedManifest = manifest;
                        // Serialize while still holding the lock
                        manifestBytes = CacheDataConverter.ConvertObjectToBytes(manifest, RequestType.AssetManifest);
                    }
                }

                // Store manifest in cache (I/O outside lock)
                if (updatedManifest != null && manifestBytes != null)
                {
                    // The disk write happens outside the lock so slow I/O does not block callers
                    // waiting on m_CallbackLock.
                    await m_DiskCacheManager.StoreAsync(manifestKey, manifestBytes, TimeSpan.FromDays(30),
                        version: newManifestVersion, manifestVersion: newManifestVersion);
                }


                // 3. Update our loaded manifests
                lock (m_StateLock)
                {
                    // This is a separate lock from m_CallbackLock, so the memory cache and the
                    // loaded manifest are not updated atomically together; a reader can briefly
                    // see one updated and not the other.
                    if (m_LoadedManifests.TryGetValue(catalogUid, out var loadedManifest) && loadedManifest.AssetManifest != null)
                    {
                        // Only update manifest version if newer (prevents downgrade)
                        if (newManifestVersion > loadedManifest.AssetManifest.Version)
                        {
                            loadedManifest.AssetManifest.Version = newManifestVersion;
                        }

                        // Update asset version and modification date in loaded manifest — only if not older
                        var loadedAsset = loadedManifest.AssetManifest.OwnAssets?.FirstOrDefault(a => 
                            string.Equals(a.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase));
                        if (loadedAsset != null)
                        {
                            if (newAssetVersion >= loadedAsset.Version)
                            {
                                loadedAsset.Version = newAssetVersion;
                                loadedAsset.LastModified = newLastModified;
                                if (!string.IsNullOrEmpty(newStorePath))
                                    loadedAsset.StorePath = newStorePath;
                            }
                        }
                        else
                        {
                            // Add the asset if it's not found (defensive fallback)
                            if (loadedManifest.AssetManifest.OwnAssets == null)
                                loadedManifest.AssetManifest.OwnAssets = new List<AssetInfo>();
                            
                            // Added entries use the same version, timestamp and store path as the
                            // cache manifest so both copies agree after the save.
                            loadedManifest.AssetManifest.OwnAssets.Add(new AssetInfo
                            {
                                AssetPath = assetPath,
                                Version   = newAssetVersion,
                                StorePath = newStorePath,
                                LastModified = newLastModified
                            });
                        }

                        // Rebuild the fast version index
                        loadedManifest.RebuildAssetVersionIndex();
                    }
                    else
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] AutoSave: WARNING - Could not update m_LoadedManifests for {catalogUid} - manifest data not found");
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] UpdateCacheAfterAutoSave: EXCEPTION for {catalogUid}/{assetPath}: {ex.Message}");
                DLogger.LogError(this, $"[LibraryDataManager] UpdateCacheAfterAutoSave: EXCEPTION Stack trace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Applies an upload save result to the shared DataManager cache.
        /// This is a non-fatal cache update; successful server saves must not be reported as failed
        /// just because the local cache cannot parse/store the returned artifact.
        /// </summary>
        private async Task ApplyUploadSaveResultAsync(
            string catalogUid,
            string assetPath,
            byte[] bytes,
            AssetInfo serverResult,
            string? catalogTypeHint = null)
        {
            // A null result means there is nothing authoritative to apply, so the cache is left
            // untouched rather than guessing a version.
            if (serverResult == null)
            {
                return;
            }

            try
            {
                var manifestLoaded = false;
                lock (m_StateLock)
                {
                    manifestLoaded = m_LoadedManifests.ContainsKey(catalogUid);
                }

                // UpdateCacheAfterAutoSave only logs a warning when the catalog is missing from
                // m_LoadedManifests, so the manifest is loaded first to let the version update
                // actually land.
                if (!manifestLoaded)
                {
                    // The type falls back to the hint, then the cached headers, and finally to
                    // "gameproject" when neither is known.
                    var catalogType = catalogTypeHint ?? GetCatalogTypeFromHeaders(catalogUid) ?? "gameproject";
                    await EnsureManifestLoadedAsync(catalogUid, catalogType).ConfigureAwait(false);
                }

                await UpdateCacheAfterAutoSave(catalogUid, assetPath, bytes, serverResult).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this,
                    $"[LibraryDataManager] Upload cache update failed for {catalogUid}/{assetPath} (non-fatal): {ex.Message}");
            }
        }
        /// <summary>
        /// Auto-save implementation with immediate cache update
        /// </summary>


        public async Task<bool> AutoSaveBytesAsync(string catalogUid, string catalogType, string assetPath, byte[] bytes)
        {
            DLogger.Log(this, $"[LDM_TRACE] AutoSaveBytesAsync ENTER (LDM InstanceId={m_InstanceId}): {catalogUid}/{assetPath} ({bytes?.Length ?? 0} bytes)");

            // Saving requires a live, initialised instance; a disposed one returns false without
            // touching the server.
            if (m_IsDisposed || !m_IsInitialized)
            {
                DLogger.LogWarning(this, "[LibraryDataManager] AutoSaveBytesAsync skipped because DataManager is not initialized or has been disposed");
                return false;
            }

            // An empty byte array is allowed here; only a null array is rejected.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || bytes == null)
            {
                DLogger.LogError(this, $"[LibraryDataManager] AutoSaveBytesAsync: Invalid parameters - catalogUid='{catalogUid}', assetPath='{assetPath}', bytes={bytes?.Length ?? 0}");
                return false;
            }

            try
            {
                DLogger.Log(this, $"[LDM_TRACE] AutoSaveBytesAsync STEP 1 - Starting auto-save for {catalogUid}/{assetPath} ({bytes.Length} bytes)");

                // Strict predictive manifest contract:
                // Use manifest version only; save selected bytes; then update cache
                // from the server response only.
                var localManifestVersion = GetManifestVersionFromLoadedManifest(catalogUid);

                // A version of zero or below means no usable manifest is loaded, so the
                // version-based cache update would have nothing to build on and the conservative
                // save is used instead.
                if (localManifestVersion <= 0)
                {
                    // FALLBACK: If no manifest version available, use conservative save directly
                    DLogger.LogWarning(this, $"[LibraryDataManager] AutoSave: FALLBACK - No manifest version available for {catalogUid}, using conservative save instead of predictive cache update");
                    return await UpdateBytes(catalogUid, assetPath, bytes).ConfigureAwait(false);
                }
                
                // STEP 3: CRITICAL - Ensure AssetsApi is available (user may have logged out/in)
                if (!EnsureAssetsApiAvailable())
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AutoSave: ERROR - AssetsApi unavailable and re-initialization failed");
                    return false;
                }

                DLogger.Log(this, $"[LDM_TRACE] AutoSaveBytesAsync STEP 3 - Calling SerializedSaveAsync for {catalogUid}/{assetPath}");

                // Authoritative save path: server response defines post-save version/manifestVersion.
                var serverResult = await SerializedSaveAsync(
                    catalogUid,
                    assetPath,
                    bytes,
                    "AutoSaveBytesAsync",
                    maxRetries: 3,
                    catalogType).ConfigureAwait(false);

                if (serverResult == null)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AutoSave: ERROR - Server save failed for {catalogUid}/{assetPath}");
                    return false;
                }

                DLogger.Log(this, $"[LDM_TRACE] AutoSaveBytesAsync STEP 4 - SerializedSaveAsync completed for {catalogUid}/{assetPath}, result version={serverResult.Version}");

                // Runs before callbacks fire, so any listener reading the cache from a callback
                // already sees the saved bytes and new version.
                await UpdateCacheAfterAutoSave(catalogUid, assetPath, bytes, serverResult).ConfigureAwait(false);

                // Invoke callbacks on main thread if dispatcher provided, otherwise invoke directly
                // This is critical for autosave callbacks which may be blocked on background threads
                var key = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                var request = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };

                // Capture locals for lambda closure
                var capturedKey = key;
                var capturedRequest = request;
                var capturedBytes = bytes;

                // With a dispatcher, callbacks run later on the main thread and this method
                // returns true before they execute; exceptions there are only logged.
                if (m_MainThreadDispatcher != null)
                {
                    m_MainThreadDispatcher.Enqueue(() =>
                    {
                        try
                        {
                            InvokeCallbacks(capturedKey, capturedRequest, capturedBytes, true);
                        }
                        catch (Exception ex)
                        {
                            DLogger.LogError(this, $"[LibraryDataManager] AutoSave: EXCEPTION in main thread callbacks for {catalogUid}/{assetPath}: {ex.Message}");
                        }
                    });
                }
                else
                {
                    // No main thread dispatcher - invoke callbacks directly (server/test environment)
                    InvokeCallbacks(capturedKey, capturedRequest, capturedBytes, true);
                }

                DLogger.Log(this, $"[LDM_TRACE] AutoSaveBytesAsync SUCCESS - Completed for {catalogUid}/{assetPath}");
                return true;
            }
            catch (Exception saveEx)
            {
                LogAssetSaveFailure(
                    $"[LibraryDataManager] AutoSave: EXCEPTION - Failed for {catalogUid}/{assetPath}: {saveEx.Message}",
                    saveEx);

                // Log exception details for debugging
                if (AssetReadError.Classify(saveEx) == AssetReadErrorKind.Transient)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AutoSave: EXCEPTION - Stack trace: {saveEx.StackTrace}");
                }

                // STEP 6: Handle exceptions gracefully with fallback
                if (saveEx.Message?.Contains("409") == true)
                {
                    // 409 conflict - DO NOT retry as it creates resource stacking
                    DLogger.LogWarning(this, "[LibraryDataManager] AutoSave: 409 Conflict detected - NOT attempting fallback (would cause another conflict)");
                    return false;
                }

                // Try conservative fallback for network/other errors
                try
                {
                    DLogger.LogWarning(this, $"[LibraryDataManager] AutoSave: FALLBACK - Attempting conservative save for {catalogUid}/{assetPath}");
                    // The fallback result becomes the method result, so a failed server save can
                    // still report true if the conservative save succeeds.
                    return await UpdateBytes(catalogUid, assetPath, bytes).ConfigureAwait(false);
                }
                catch (Exception fallbackEx)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AutoSave: ERROR - Fallback also failed for {catalogUid}/{assetPath}: {fallbackEx.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Update in-memory cache immediately for instant UI refresh.
        /// Safe operation that doesn't persist until auto-save.
        /// </summary>
        public void UpdateMemoryCacheImmediate(string catalogUid, string assetPath, byte[] bytes)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || bytes == null)
                return;

            var key = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
            // Takes the same lock as UpdateCacheAfterAutoSave so an immediate UI write and an
            // autosave write to the memory cache do not interleave.
            lock (m_CallbackLock)
            {
                StoreInMemoryCache(key, bytes);
            }
        }

        /// <summary>
        /// Stream catalog headers with event-based batch processing
        /// Fires OnCatalogBatchLoaded events for each batch of catalogs loaded
        /// </summary>
        public async Task StreamCatalogHeadersAsync(int batchSize = 16)
        {
            if (!m_IsInitialized)
            {
                DLogger.LogError(this, "[LibraryDataManager] Cannot stream catalogs - not initialized");
                return;
            }

            try
            {
                // Process ImageCollections in controlled batches
                await StreamImageCollectionBatchesAsync(batchSize);

                // Process GameProjects in controlled batches  
                await StreamGameProjectBatchesAsync(batchSize);

                DLogger.Log(this, "[LibraryDataManager] Completed streaming catalog load");
            }
            catch (Exception ex)
            {
                // Errors are reported through OnLoadingError instead of being rethrown, so callers
                // awaiting this method do not see the exception.
                DLogger.LogError(this, $"[LibraryDataManager] Error during streaming catalog load: {ex.Message}");
                OnLoadingError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Stream ImageCollection headers in batches
        /// </summary>
        private async Task StreamImageCollectionBatchesAsync(int batchSize)
        {
            try
            {
                // Both streaming methods request with the same CatalogHeaders key, so whether the
                // request manager merges or caches the two calls depends on how it handles a
                // repeated key.
                var headers = await m_RequestManager.RequestAsync<List<CatalogHeaderInfo>>(
                    LibraryRequestKey.CreateAddressBased(RequestType.CatalogHeaders).MD5,
                    RequestPriority.High,
                    async ct => await LoadImageCollectionHeadersInternal(ct));

                if (headers == null || headers.Count == 0)
                {
                    DLogger.Log(this, "[LibraryDataManager] No ImageCollections found");
                    return;
                }

                // Stream in batches
                var totalBatches = (int)Math.Ceiling((double)headers.Count / batchSize);

                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                {
                    var batch = headers.Skip(batchIndex * batchSize).Take(batchSize).ToList();

                    var currentBatchNumber = batchIndex + 1;
                    var isLastBatch = currentBatchNumber == totalBatches;

                    // Fire batch event
                    OnCatalogBatchLoaded?.Invoke(this, new CatalogBatchLoadedEventArgs(
                        batch,
                        currentBatchNumber,
                        totalBatches,
                        isLastBatch));

                    // Yield control between batches
                    await Task.Yield();
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error streaming ImageCollections: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Stream GameProject headers in batches
        /// </summary>
        private async Task StreamGameProjectBatchesAsync(int batchSize)
        {
            try
            {
                var headers = await m_RequestManager.RequestAsync<List<CatalogHeaderInfo>>(
                    LibraryRequestKey.CreateAddressBased(RequestType.CatalogHeaders).MD5,
                    RequestPriority.High,
                    async ct => await LoadGameProjectHeadersInternal(ct));

                if (headers == null || headers.Count == 0)
                {
                    DLogger.Log(this, "[LibraryDataManager] No GameProjects found");
                    return;
                }

                // Stream in batches
                var totalBatches = (int)Math.Ceiling((double)headers.Count / batchSize);

                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                {
                    var batch = headers.Skip(batchIndex * batchSize).Take(batchSize).ToList();

                    var currentBatchNumber = batchIndex + 1;
                    var isLastBatch = currentBatchNumber == totalBatches;

                    // Fire batch event
                    OnCatalogBatchLoaded?.Invoke(this, new CatalogBatchLoadedEventArgs(
                        batch,
                        currentBatchNumber,
                        totalBatches,
                        isLastBatch));

                    // Yield control between batches
                    await Task.Yield();
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error streaming GameProjects: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Ensure an asset manifest is loaded for the given catalog UID.
        /// </summary>
        public async Task EnsureManifestLoadedAsync(string catalogUid, string catalogType)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(catalogType))
            {
                DLogger.LogError(this, "[LibraryDataManager] EnsureManifestLoadedAsync: invalid catalogUid or catalogType");
                return;
            }

            DLogger.Log(this, $"[LibraryDataManager] ENSURE_MANIFEST: Loading manifest for catalog={catalogUid} type={catalogType}");
            // Uses the manager-wide token, so disposing the manager cancels this load rather than
            // a caller-supplied token.
            await LoadAssetManifestInternal(catalogUid, catalogType, m_MasterCancellationTokenSource.Token);
        }
    }
}
