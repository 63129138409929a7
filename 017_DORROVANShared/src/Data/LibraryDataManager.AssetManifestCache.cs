/*
 * Loads a catalog's asset manifest, returning the one already held in RAM when present and
 * otherwise fetching it through an assets API picked for that catalog. RAM entries in
 * m_LoadedManifests are guarded by m_StateLock, while the external API map and m_MemoryCache are
 * guarded by m_CallbackLock. A fetched manifest is stored in RAM with its version index rebuilt,
 * then in the memory cache, then on disk for thirty days. Every failure returns null, and a server
 * message saying the catalog is in Deleted status marks it deleted instead of logging a read
 * failure.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.CatalogsMgr;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Data.Cache;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Manages library data loading and caching for asset collections and manifests.
    /// </summary>
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        #region Asset Manifest Caching

        /// <summary>
        /// Loads the asset manifest for a catalog, from the RAM cache or from the server.
        /// A manifest fetched from the server is kept in RAM, in the memory cache and on disk.
        /// </summary>
        private async Task<CatalogManifest?> LoadAssetManifestUncoalescedAsync(string catalogUid, string catalogType, CancellationToken cancellationToken = default)
        {
            // Check RAM cache first
            lock (m_StateLock)
            {
                // A hit needs both an entry and a non-null AssetManifest; an entry whose manifest
                // is null falls through to a server fetch.
                if (m_LoadedManifests.TryGetValue(catalogUid, out var cachedManifest) &&
                    cachedManifest?.AssetManifest != null)
                {
                    DLogger.Log(this, $"[LibraryDataManager] LoadAssetManifestInternal: RAM cache hit for {catalogUid} v{cachedManifest.AssetManifest.Version} ownAssets={cachedManifest.AssetManifest.OwnAssets?.Count ?? -1}");

                    // Emit cache hit event
                    long estimatedBytes = 1024;
                    // The size reported with the hit is a rough estimate: 1024 base bytes, plus
                    // 100 per own asset and 80 per referenced asset, so 10 own and 5 referenced
                    // assets give 1024 + 1000 + 400 = 2424.
                    estimatedBytes += (cachedManifest.AssetManifest.OwnAssets?.Count ?? 0) * 100;
                    estimatedBytes += (cachedManifest.AssetManifest.ReferencedAssets?.Count ?? 0) * 80;
                    OnCacheHit?.Invoke("AssetManifest", $"manifest.json for {catalogUid}", estimatedBytes);

                    return cachedManifest.AssetManifest;
                }
            }

            // Fetch from server via appropriate domain API
            try
            {
                // When no assets API can be made available, the method returns null before any
                // catalog-specific lookup.
                if (!EnsureAssetsApiAvailable())
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AssetsApi not available for asset manifest loading: {catalogUid}");
                    return null;
                }

                IAssetsApi? assetsApiForLoad = null;
                lock (m_CallbackLock)
                {
                    // A per-catalog external API wins over the type-based one; if the map is null,
                    // the variable stays null and the type-based lookup below is used.
                    m_ExternalAssetsApis?.TryGetValue(catalogUid, out assetsApiForLoad);
                }
                assetsApiForLoad ??= GetAssetsApiForCatalogType(catalogType);
                if (assetsApiForLoad == null)
                {
                    DLogger.LogError(this, $"[LibraryDataManager] AssetsApi not available for catalog type '{catalogType}': {catalogUid}");
                    return null;
                }

                {
                    OnCacheMiss?.Invoke("AssetManifest", $"manifest.json for {catalogUid}");
                    DLogger.Log(this, $"[LibraryDataManager] LoadAssetManifestInternal: fetching from server for {catalogUid} catalogType='{catalogType}'");
                    // The await runs outside both locks, because C# does not allow await inside a
                    // lock block.
                    var assetManifest = await assetsApiForLoad.GetAssetsCollection(catalogUid);

                    DLogger.Log(this, $"[LibraryDataManager] LoadAssetManifestInternal: server returned v{assetManifest?.Version ?? -1} ownAssets={assetManifest?.OwnAssets?.Count ?? -1} for {catalogUid}");

                    if (assetManifest != null)
                    {
                        // Persist to RAM
                        lock (m_StateLock)
                        {
                            // An existing entry is reused and only its AssetManifest is replaced;
                            // a new entry is created only when the catalog has none.
                            if (!m_LoadedManifests.TryGetValue(catalogUid, out var loadedManifest))
                            {
                                loadedManifest = new ProjectManifestData(catalogUid, catalogType);
                                m_LoadedManifests[catalogUid] = loadedManifest;
                            }
                            loadedManifest.AssetManifest = assetManifest;
                            // The index is rebuilt while the lock is still held, so it always
                            // matches the manifest just assigned.
                            loadedManifest.RebuildAssetVersionIndex();
                        }

                        // Persist to disk
                        var requestKey = LibraryRequestKey.CreateAddressBased(
                            RequestType.AssetManifest, catalogUid, "manifest.json");

                        lock (m_CallbackLock)
                        {
                            var manifestCacheKey = GetCacheAddress(RequestType.AssetManifest, catalogUid, "manifest.json");
                            // The memory-cache key is built from the same request type, catalog
                            // and "manifest.json" values as the disk request key above.
                            m_MemoryCache[manifestCacheKey] = assetManifest;
                        }

                        // A disk failure only logs a warning; the manifest is still returned
                        // because the RAM and memory-cache copies are already updated.
                        try
                        {
                            var json = JsonConvert.SerializeObject(assetManifest, Formatting.Indented);
                            var data = Encoding.UTF8.GetBytes(json);
                            // The disk entry expires after thirty days and is tagged with the
                            // manifest's own version.
                            StoreToDiskCacheWithErrorHandling(requestKey, data, TimeSpan.FromDays(30), version: assetManifest.Version);
                        }
                        catch (Exception ex)
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] Failed to persist asset manifest to disk for {catalogUid}: {ex.Message}");
                        }

                        return assetManifest;
                    }
                    else
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] No asset manifest found for {catalogUid}");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = ex?.Message ?? "Unknown error";
                // Deletion is detected only by this substring in the exception message, so a
                // changed server wording would fall through to the generic failure path.
                if (errorMessage.Contains("is in Deleted status"))
                {
                    MarkCatalogDeleted(catalogUid);
                    DLogger.LogWarning(this, $"[LibraryDataManager] Catalog {catalogUid} is deleted on server — evicted local references; further loads in this session will short-circuit.");
                    return null;
                }
                // Every other exception is reported as an asset read failure, and the caller gets
                // null rather than the exception.
                LogAssetReadFailure($"[LibraryDataManager] Error loading asset manifest for {catalogUid}: {errorMessage}", ex);
                return null;
            }
        }

        #endregion
    }
}
