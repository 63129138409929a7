/*
 * Writes, creates and deletes catalog assets, keeping the server, an in-memory cache, a disk
 * cache, the loaded manifests and registered callbacks in step. The typed entry points turn values
 * into bytes and pass them to UpdateBytes or CreateBytes. UpdateBytes checks the catalog manifest,
 * then either hands off to CreateBytes or starts a server save it does not await. CreateBytes
 * awaits its upload before caching. On most paths the outcome reaches the callbacks under a
 * RawBytes address key, with m_CallbackLock guarding the memory cache and m_StateLock guarding the
 * loaded manifests. Deletion and the private save helper also drop cached manifest data so later
 * reads refetch it.
 */
using lanrovel.shared.CatalogsMgr.Models;
using System.Diagnostics;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Services;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using lanrovel.client;
using lanrovel.client.CatalogsMgr;

using lanrovel.shared.ClientServer.Common;

using TimeoutException = System.TimeoutException;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Cached asset data management.
    /// </summary>
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        #region Manifest-Based Update/Create Methods

        /// <summary>
        /// Update an existing asset. Starts the server write, then caches
        /// locally and invokes callbacks so the system reflects the change.
        /// If createIfNew is true and the asset doesn't exist on the server, creates it instead.
        /// </summary>
        public async Task<bool> UpdateBytes(string catalogUid, string assetPath, byte[] bytes, bool createIfNew = false, string catalogTypeHint = null)
        {
            // A write on a disposed or uninitialized manager only logs a warning and returns
            // false; no callback is invoked.
            if (m_IsDisposed || !m_IsInitialized)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] UpdateBytes skipped because DataManager is not initialized or has been disposed (m_IsDisposed={m_IsDisposed} m_IsInitialized={m_IsInitialized})");
                return false;
            }

            // Bad arguments return false silently, with no log and no callback. Only a null array
            // is rejected, so an empty byte array passes.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || bytes == null)
            {
                return false;
            }

            try
            {
                // A caller-supplied hint skips the header lookup. The four-argument SaveBytesAsync
                // overload relies on this.
                var catalogType = catalogTypeHint ?? GetCatalogTypeFromHeaders(catalogUid);
                if (string.IsNullOrEmpty(catalogType))
                {
                    string error = $"Cannot determine catalog type for '{catalogUid}'. Catalog not found in headers or registry.";
                    DLogger.LogError(this, $"[LibraryDataManager] UpdateBytes failed: {error}");
                    // The failure callback uses the same address-based RawBytes key as the success
                    // path, so anyone waiting on this asset sees the error instead of waiting on.
                    var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                    var request = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                    InvokeCallbacks(requestKey, request, null, false, error);
                    return false;
                }

                // Existence is decided from the loaded manifest's own assets, matched without
                // regard to case, so "Maps/A.json" matches a listed "maps/a.json".
                var manifest = await LoadAssetManifestInternal(catalogUid, catalogType).ConfigureAwait(false);
                var asset = manifest?.OwnAssets?.FirstOrDefault(a =>
                    string.Equals(a.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase));

                if (asset == null)
                {
                    if (createIfNew)
                    {
                        // The create path does its own manifest check and awaits its upload. The
                        // type hint is not passed on, so CreateBytes looks the type up from the
                        // headers again.
                        return await CreateBytes(catalogUid, assetPath, bytes).ConfigureAwait(false);
                    }
                    string notFoundMsg = $"Asset '{assetPath}' not found in catalog '{catalogUid}' manifest";
                    DLogger.LogError(this, $"[LibraryDataManager] UpdateBytes failed: {notFoundMsg}");
                    var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                    var request = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                    InvokeCallbacks(requestKey, request, null, false, notFoundMsg);
                    return false;
                }

                // The save is not awaited. The method caches, reports success and returns true
                // before the server confirms, and a later failure only reaches the log through
                // this continuation. TaskScheduler.Default runs the continuation on the thread
                // pool rather than on any captured context.
                _ = SerializedSaveAsync(catalogUid, assetPath, bytes, "UpdateBytes", 3, catalogType)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            var ex = t.Exception?.GetBaseException();
                            LogAssetSaveFailure($"[LibraryDataManager] UpdateBytes: Server save failed for '{catalogUid}:{assetPath}': {ex?.Message}", ex);
                        }
                        else
                        {
                            DLogger.Log(this, $"[LibraryDataManager] UpdateBytes: Server save completed for '{catalogUid}:{assetPath}'");
                        }
                    }, TaskScheduler.Default);

                // The memory cache is written under m_CallbackLock, the same lock every
                // memory-cache change in this file takes.
                var completedKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                lock (m_CallbackLock)
                {
                    StoreInMemoryCache(completedKey, bytes);
                }

                // Both versions are read from the manifest already in memory, which still holds
                // the pre-write entry. The disk entry expires after one day, unlike the 30-day
                // entries written by SaveBytesToCacheAndInvalidateAsync.
                var version = GetAssetVersionFromLoadedManifest(catalogUid, assetPath);
                var manifestVersion = GetManifestVersionFromLoadedManifest(catalogUid);
                StoreToDiskCacheWithErrorHandling(completedKey, bytes, TimeSpan.FromDays(1), version, manifestVersion);

                var completedRequest = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                // Listeners get the new bytes directly, so they need not wait for the background
                // server save.
                InvokeCallbacks(completedKey, completedRequest, bytes, true, null);

                DLogger.Log(this, $"[LDM_TRACE] UpdateBytes SUCCESS - Completed for {catalogUid}/{assetPath}");
                return true;
            }
            catch (Exception ex)
            {
                LogAssetSaveFailure($"[LDM_TRACE] UpdateBytes EXCEPTION for '{catalogUid}:{assetPath}': {ex.Message}", ex);
                // Only MissingAsset failures also log the stack trace. Every failure still reports
                // ex.Message to the callbacks and returns false.
                if (AssetReadError.Classify(ex) == AssetReadErrorKind.MissingAsset)
                {
                    DLogger.LogError(this, $"[LDM_TRACE] UpdateBytes EXCEPTION stack: {ex.StackTrace}");
                }
                var errorKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                var errorRequest = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                InvokeCallbacks(errorKey, errorRequest, null, false, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Create a new asset. Writes to server immediately, then caches
        /// locally and invokes callbacks so the system reflects the change.
        /// </summary>
        public async Task<bool> CreateBytes(string catalogUid, string assetPath, byte[] theBytes)
        {
            // Unlike UpdateBytes, this does not check m_IsDisposed or m_IsInitialized before
            // writing.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || theBytes == null)
            {
                return false;
            }

            try
            {
                // The duplicate check runs only while the catalog system is available; otherwise
                // the create goes ahead unchecked.
                if (m_LibraryManager != null && m_LibraryManager.IsCatalogSystemAvailable)
                {
                    try
                    {
                        var catalogTypeForValidate = GetCatalogTypeFromHeaders(catalogUid);
                        DLogger.Log(this, $"[LibraryDataManager] CreateBytes: catalogUid='{catalogUid}' assetPath='{assetPath}' bytesLength={theBytes.Length} catalogType='{catalogTypeForValidate}' ldmInstance={this.GetHashCode()}");
                        if (string.IsNullOrEmpty(catalogTypeForValidate))
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] CreateBytes: Could not determine catalog type for '{catalogUid}', proceeding without manifest check");
                        }
                        else
                        {
                            var manifest = await LoadAssetManifestInternal(catalogUid, catalogTypeForValidate).ConfigureAwait(false);
                            // The folders manifest file is exempt from the already-exists rule, so
                            // SaveFoldersManifestAsync can rewrite it through this create path
                            // each time.
                            if (manifest?.OwnAssets != null && manifest.OwnAssets.Any(a =>
                                string.Equals(a.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase))
                                && !string.Equals(assetPath, FOLDERS_MANIFEST_FILENAME, StringComparison.OrdinalIgnoreCase))
                            {
                                string error = $"Asset '{assetPath}' already exists in catalog '{catalogUid}' manifest";
                                DLogger.LogError(this, $"[LibraryDataManager] CreateBytes failed: {error}");
                                var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                                var request = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                                InvokeCallbacks(requestKey, request, null, false, error);
                                return false;
                            }
                        }
                    }
                    catch (Exception manifestCheckEx)
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] Could not verify asset non-existence in manifest for '{catalogUid}:{assetPath}': {manifestCheckEx.Message}. Proceeding with create.");
                    }
                }

                var bgSw = Stopwatch.StartNew();
                try
                {
                    // Unlike UpdateBytes, the upload is awaited here, and no catalog type is
                    // passed.
                    var assetInfo = await SerializedSaveAsync(catalogUid, assetPath, theBytes, "CreateBytes", 3, null).ConfigureAwait(false);

                    // A null upload result still returns true, but nothing is cached, the manifest
                    // is not extended and no callback fires.
                    if (assetInfo == null)
                    {
                        DLogger.LogError(this, $"[LibraryDataManager] CreateBytes: Upload returned null for '{catalogUid}'");
                        return true;
                    }

                    DLogger.Log(this, $"[LibraryDataManager] CreateBytes: Upload completed in {bgSw.ElapsedMilliseconds}ms for '{catalogUid}:{assetPath}'");

                    lock (m_StateLock)
                    {
                        // The manifest is extended only if this catalog's manifest is already
                        // loaded. The list is copied, appended to and reassigned rather than
                        // changed in place, and the manifest Version takes the new asset's
                        // version.
                        if (m_LoadedManifests.TryGetValue(catalogUid, out var manifestData) && manifestData?.AssetManifest != null)
                        {
                            var assets = manifestData.AssetManifest.OwnAssets != null
                                ? new List<AssetInfo>(manifestData.AssetManifest.OwnAssets)
                                : new List<AssetInfo>();
                            assets.Add(new AssetInfo
                            {
                                AssetPath = assetPath,
                                Version = assetInfo.Version,
                                StorePath = assetInfo.StorePath,
                                LastModified = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                            });
                            manifestData.AssetManifest.OwnAssets = assets;
                            manifestData.AssetManifest.Version = assetInfo.Version;
                        }
                    }

                    // Only the memory cache is filled here; unlike UpdateBytes, no disk-cache
                    // entry is written.
                    var completedKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                    lock (m_CallbackLock)
                    {
                        StoreInMemoryCache(completedKey, theBytes);
                    }
                    var completedRequest = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                    InvokeCallbacks(completedKey, completedRequest, theBytes, true, null);
                }
                catch (Exception bgEx)
                {
                    // Upload failures are logged, reported to the callbacks, and return false.
                    LogAssetSaveFailure($"[LibraryDataManager] CreateBytes: Upload threw for '{catalogUid}': {bgEx.Message}", bgEx);
                    var failKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                    var failRequest = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                    InvokeCallbacks(failKey, failRequest, null, false, bgEx.Message);
                    return false;
                }

                // Reached after a successful upload, or after the earlier null-result return skips
                // it.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above is logged and reported the same way
                // as an upload failure.
                LogAssetSaveFailure($"[LibraryDataManager] CreateBytes failed for '{catalogUid}:{assetPath}': {ex.Message}", ex);
                var errorKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                var errorRequest = new AssetRequest { RequestType = RequestType.RawBytes, CatalogUid = catalogUid, AssetPath = assetPath };
                InvokeCallbacks(errorKey, errorRequest, null, false, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Create a new asset from a value, converting it to bytes first
        /// (raw bytes as is, strings as UTF-8, other objects as indented JSON).
        /// </summary>
        public async Task<bool> CreateAsset<T>(string catalogUid, string assetPath, T asset)
        {
            // A null asset is rejected before conversion. For value types this check is always
            // false.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || asset == null)
            {
                return false;
            }

            try
            {
                byte[] bytes;
                // Order matters: byte arrays pass through, strings are encoded directly, and only
                // other values become JSON. For example, "abc" yields 3 bytes, not the 5-byte
                // quoted JSON string.
                if (asset is byte[] rawBytes)
                {
                    bytes = rawBytes;
                }
                else if (asset is string text)
                {
                    bytes = Encoding.UTF8.GetBytes(text);
                }
                else
                {
                    // Newtonsoft serialization with indentation. Any serialization exception falls
                    // to the catch below.
                    var jsonStr = JsonConvert.SerializeObject(asset, Formatting.Indented);
                    bytes = Encoding.UTF8.GetBytes(jsonStr);
                }

                return await CreateBytes(catalogUid, assetPath, bytes).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only conversion errors land here, since CreateBytes catches its own failures; no
                // callback is invoked for them.
                DLogger.LogError(this, $"[LibraryDataManager] CreateAsset failed for '{catalogUid}:{assetPath}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Works as an upsert: the asset is updated if the manifest lists it and created otherwise.
        /// </summary>
        public async Task<bool> SaveBytesAsync(string catalogUid, string assetPath, byte[] bytes)
        {
            return await UpdateBytes(catalogUid, assetPath, bytes, createIfNew: true).ConfigureAwait(false);
        }

        /// <summary>
        /// The catalog type is passed as a hint so UpdateBytes skips the header lookup, though the
        /// create fallback still performs one.
        /// </summary>
        public async Task<bool> SaveBytesAsync(string catalogUid, string catalogType, string assetPath, byte[] bytes)
        {
            return await UpdateBytes(catalogUid, assetPath, bytes, createIfNew: true, catalogTypeHint: catalogType).ConfigureAwait(false);
        }

        /// <summary>
        /// A null manifest is not rejected; it skips the timestamp and is serialized by Newtonsoft
        /// as the text null.
        /// </summary>
        public async Task<bool> SaveFoldersManifestAsync(string catalogUid, string catalogType, LibraryFolderManifest manifest)
        {
            if (manifest != null)
            {
                // The caller's object is stamped before serialization so the stored JSON carries
                // the UTC write time, with six fractional-second digits and a literal Z suffix.
                manifest.modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            }
            try
            {
                var jsonStr = JsonConvert.SerializeObject(manifest, Formatting.Indented);
                var bytes = System.Text.Encoding.UTF8.GetBytes(jsonStr);
                // Always goes through CreateBytes, whose duplicate check exempts this filename, so
                // an existing folders manifest is overwritten.
                return await CreateBytes(catalogUid, FOLDERS_MANIFEST_FILENAME, bytes).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] SaveFoldersManifestAsync failed for '{catalogUid}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same conversion rules as CreateAsset, but it updates, or creates when createIfNew is
        /// true, and passes no catalog type hint.
        /// </summary>
        public async Task<bool> UpdateAsset<T>(string catalogUid, string assetPath, T asset, bool createIfNew = false)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || asset == null)
            {
                return false;
            }

            try
            {
                byte[] bytes;
                if (asset is byte[] rawBytes)
                {
                    bytes = rawBytes;
                }
                else if (asset is string text)
                {
                    bytes = Encoding.UTF8.GetBytes(text);
                }
                else
                {
                    var jsonStr = JsonConvert.SerializeObject(asset, Formatting.Indented);
                    bytes = Encoding.UTF8.GetBytes(jsonStr);
                }

                return await UpdateBytes(catalogUid, assetPath, bytes, createIfNew).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] UpdateAsset failed for '{catalogUid}:{assetPath}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The server delete comes first; if it is unavailable or throws, the method returns false
        /// and no cache is touched.
        /// </summary>
        public async Task<bool> DeleteAssetAsync(string catalogUid, string catalogType, string assetPath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath)) return false;

            // Two availability checks: a general one, then one for the API serving this catalog.
            if (!EnsureAssetsApiAvailable())
            {
                DLogger.LogError(this, $"[LibraryDataManager] AssetsApi not available for delete '{assetPath}' for '{catalogUid}'");
                return false;
            }

            try
            {
                var assetsApi = GetAssetsApiForCatalogUid(catalogUid);
                if (assetsApi == null)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] DeleteAssetAsync: AssetsApi not available for '{catalogUid}'");
                    return false;
                }

                await assetsApi.DeleteAssetAsync(catalogUid, assetPath)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] DeleteAssetAsync: Delete threw for '{catalogUid}:{assetPath}': {ex.Message}");
                return false;
            }

            // Cache cleanup failures are only warnings; once the server delete succeeded, the
            // method still returns true.
            try
            {
                // The memory cache is keyed by a cache address and the disk cache by a request
                // key, both built from the same type, catalog and path.
                var cacheAddress = GetCacheAddress(RequestType.RawBytes, catalogUid, assetPath);
                var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
                lock (m_CallbackLock)
                {
                    m_MemoryCache.Remove(cacheAddress);
                }
                await m_DiskCacheManager.RemoveAsync(requestKey);
            }
            catch (Exception cacheEx)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] DeleteAssetAsync: Cache invalidation warning for '{catalogUid}:{assetPath}': {cacheEx.Message}");
            }

            try
            {
                // The manifest is cached under the fixed path "manifest.json". Dropping it from
                // both caches and from the loaded set forces the next manifest load to refetch, so
                // later existence checks no longer see the deleted asset.
                var manifestCacheAddress = GetCacheAddress(RequestType.AssetManifest, catalogUid, "manifest.json");
                var manifestCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.AssetManifest, catalogUid, "manifest.json");
                lock (m_CallbackLock)
                {
                    m_MemoryCache.Remove(manifestCacheAddress);
                }
                await m_DiskCacheManager.RemoveAsync(manifestCacheKey);

                InvalidateLoadedManifest(catalogUid);
            }
            catch (Exception manCacheEx)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] Failed to invalidate AssetManifest cache for '{catalogUid}': {manCacheEx.Message}");
            }

            // The path is marked with a five-minute tombstone after the caches are cleared.
            SetTombstone(catalogUid, assetPath, TimeSpan.FromMinutes(5));
            return true;
        }

        /// <summary>
        /// Stores the bytes on disk for 30 days and in memory, then drops this catalog's cached
        /// manifest, then evicts cached envelope assets that point at this path. The disk store is
        /// outside any try, so its exceptions reach the caller.
        /// </summary>
        private async Task SaveBytesToCacheAndInvalidateAsync(string catalogUid, string assetPath, byte[] bytes)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || bytes == null)
            {
                return;
            }

            var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, assetPath);
            var version = GetAssetVersionFromLoadedManifest(catalogUid, assetPath);
            var manifestVersion = GetManifestVersionFromLoadedManifest(catalogUid);
            await m_DiskCacheManager.StoreAsync(requestKey, bytes, TimeSpan.FromDays(30), version, manifestVersion);

            lock (m_CallbackLock)
            {
                var cacheAddress = GetCacheAddress(RequestType.RawBytes, catalogUid, assetPath);
                // The indexer overwrites any existing entry directly instead of going through
                // StoreInMemoryCache.
                m_MemoryCache[cacheAddress] = bytes;
            }

            try
            {
                var manifestCacheAddress = GetCacheAddress(RequestType.AssetManifest, catalogUid, "manifest.json");
                lock (m_CallbackLock)
                {
                    m_MemoryCache.Remove(manifestCacheAddress);
                }

                var manifestCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.AssetManifest, catalogUid, "manifest.json");
                await m_DiskCacheManager.RemoveAsync(manifestCacheKey);

                InvalidateLoadedManifest(catalogUid);
            }
            catch (Exception manCacheEx)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] Failed to invalidate AssetManifest cache for '{catalogUid}': {manCacheEx.Message}");
            }

            try
            {
                if (!EnsureAssetsApiAvailable())
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AssetsApi not available for SaveBytesAndInvalidateAsync: {catalogUid}");
                    return;
                }

                var manifestApi = GetAssetsApiForCatalogUid(catalogUid);
                if (manifestApi == null) return;

                // The asset list comes straight from the API, not from the manifest just
                // invalidated, so the envelope scan sees the server's current assets.
                var manifest = await manifestApi.GetAssetsCollection(catalogUid);
                var assets = manifest?.OwnAssets;
                if (assets == null || !assets.Any()) return;

                // Envelope assets are those whose path ends in ".image.file" or ".symbol.file",
                // matched without regard to case.
                var envelopeAssets = assets.Where(a =>
                    a.AssetPath.EndsWith(".image.file", StringComparison.OrdinalIgnoreCase) ||
                    a.AssetPath.EndsWith(".symbol.file", StringComparison.OrdinalIgnoreCase));

                foreach (var envInfo in envelopeAssets)
                {
                    string? envJson = null;
                    try
                    {
                        // A failed download is swallowed and that envelope is skipped below.
                        envJson = await manifestApi.GetAsStringAsync(catalogUid, envInfo);
                    }
                    catch { }

                    if (string.IsNullOrEmpty(envJson)) continue;

                    try
                    {
                        var root = JObject.Parse(envJson);
                        // An envelope without an "assets" array is skipped. Otherwise each entry's
                        // storePath is compared to the saved path, ignoring case, stopping at the
                        // first match.
                        var overrides = root["assets"] as JArray;
                        if (overrides == null) continue;

                        var containsTarget = false;
                        foreach (var entry in overrides)
                        {
                            var storePath = (string?)entry?["storePath"];
                            if (!string.IsNullOrEmpty(storePath) && string.Equals(storePath, assetPath, StringComparison.OrdinalIgnoreCase))
                            {
                                containsTarget = true;
                                break;
                            }
                        }

                        // Evicting the matching envelope from both caches forces its next read to
                        // reload it, so it reflects the newly saved asset.
                        if (containsTarget)
                        {
                            var envCacheAddress = GetCacheAddress(RequestType.RawBytes, catalogUid, envInfo.AssetPath);
                            lock (m_CallbackLock)
                            {
                                m_MemoryCache.Remove(envCacheAddress);
                            }
                            var envCacheKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, envInfo.AssetPath);
                            await m_DiskCacheManager.RemoveAsync(envCacheKey);
                        }
                    }
                    catch (Exception parseEx)
                    {
                        // A parse failure affects only this envelope; the loop goes on to the
                        // rest.
                        DLogger.LogWarning(this, $"[LibraryDataManager] Envelope parse failed for '{envInfo.AssetPath}': {parseEx.Message}");
                    }
                    envJson = null;
                }
            }
            catch (Exception envInvEx)
            {
                // Any other failure in the scan is only a warning, and the saved bytes stay
                // cached.
                DLogger.LogWarning(this, $"[LibraryDataManager] SaveBytesAndInvalidateAsync envelope invalidation failed: {envInvEx.Message}");
            }
        }

        #endregion
    }
}
