/*
 * Turns one asset request into data by first checking a version-aware disk cache and, on a miss,
 * dispatching on the request type to the matching loader. Thumbnail, manifest-fallback RawBytes,
 * AssetManifest and FolderManifest results are written back to the disk cache under the same
 * internal key, each with a lifetime and a manifest version. CatalogHeaders requests skip the
 * cache in both directions. RawBytes results fetched through an externally registered assets API
 * are also returned without being cached. Every failure path, including thrown exceptions, logs a
 * user action and returns null, so callers only ever see data or null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Internal central data manager for library - singleton. This only deals with Assetor folder Manifests - nothing about catalogs per seo
/// Handles request routing, memory/disk caching, and data tree management
/// </summary>
public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
{


    #region ILibraryDataManager Implementation

    

    /// <summary>
    /// Returns the cached value on a hit, otherwise the loader result. The non-header branches
    /// return byte arrays, so AssetManifest and FolderManifest arrive as UTF-8 JSON bytes rather
    /// than objects. internalKey is used both for the cache lookup and for every store below, so a
    /// later identical request can hit what this call wrote.
    /// </summary>
    private async Task<object?> LoadDataFromRequestAsync(AssetRequest assetRequest, LibraryRequestKey internalKey)
    {
        // Any exception from the cache, the network or serialization is caught below and turned
        // into a null return, so callers cannot tell a failure from a missing asset.
        try
        {
            LogUserAction("REQUEST_START", $"Processing {assetRequest.RequestType} request for catalog '{assetRequest.CatalogUid}' asset '{assetRequest.AssetPath}' with {assetRequest.Priority} priority");

            // Check disk cache with versioning (skip for CatalogHeaders)
            if (assetRequest.RequestType != RequestType.CatalogHeaders)
            {
                // Get the current manifest version so we can detect stale cache entries
                var loadedManifestVersion = GetAssetVersionFromLoadedManifest(assetRequest.CatalogUid ?? "", assetRequest.AssetPath ?? "");
                // This branch only logs; the cache lookup below still runs with version 0.
                if (loadedManifestVersion == 0)
                {
                    // No manifest loaded for this catalog/asset.
                    DLogger.Log(this, $"[LibraryDataManager] CACHE_VERSION_UNKNOWN: No manifest loaded for {assetRequest.CatalogUid}/{assetRequest.AssetPath} -- disk cache version check will be skipped");
                }
                // A hit is handed back as stored, without deserializing, so an AssetManifest hit
                // returns the same JSON bytes that the miss path produces.
                var cachedData = await m_DiskCacheManager.GetAsync(internalKey, loadedManifestVersion);
                if (cachedData != null)
                {
                    LogUserAction("REQUEST_CACHE_HIT", $"Cache hit for {assetRequest.RequestType} request - {cachedData.Length} bytes");
                    // Raised only for disk hits, with a key shaped "catalogUid:assetPath", for
                    // example "c1:icons/a.png", and the byte count.
                    OnCacheHit?.Invoke(assetRequest.RequestType.ToString(), $"{assetRequest.CatalogUid}:{assetRequest.AssetPath}", cachedData.Length);
                    return cachedData;
                }
            }

            LogUserAction("REQUEST_CACHE_MISS", $"Cache miss for {assetRequest.RequestType} request - requesting from network");

            // Cache miss - determine what to load based on request type
            object? result = null;
            // Each case either returns on success or breaks out to the shared REQUEST_FAILED log
            // and null return after the switch.
            switch (assetRequest.RequestType)
            {
                // Header results are neither read from nor written to the disk cache here.
                case RequestType.CatalogHeaders:
                    // Load catalog headers
                    result = await LoadCatalogHeadersDataInternal();
                    if (result != null)
                    {
                        LogUserAction("REQUEST_SUCCESS", $"Successfully loaded catalog headers");
                        return result;
                    }
                    break;



                case RequestType.Thumbnail:
                    // A missing CatalogUid or AssetPath skips loading entirely and falls through
                    // to the failure log.
                    if (!string.IsNullOrEmpty(assetRequest.CatalogUid) && !string.IsNullOrEmpty(assetRequest.AssetPath))
                    {
                        var catalogType = GetCatalogTypeFromHeaders(assetRequest.CatalogUid);
                        if (!string.IsNullOrEmpty(catalogType))
                        {
                            var (thumbnailData, thumbnailAssetVersion) = await LoadImageDataInternalWithType(
                                assetRequest.CatalogUid, assetRequest.AssetPath, catalogType);

                            // A zero-length result counts as a failure and is not cached.
                            if (thumbnailData != null && thumbnailData.Length > 0)
                            {
                                // Two versions are stored with the bytes: the asset version
                                // reported by the loader and the catalog's loaded manifest
                                // version. The entry lives for one day.
                                var version = GetManifestVersionFromLoadedManifest(assetRequest.CatalogUid);
                                StoreToDiskCacheWithErrorHandling(internalKey, thumbnailData,
                                    TimeSpan.FromDays(1), assetVersion: thumbnailAssetVersion, version: version);
                                LogUserAction("REQUEST_SUCCESS", $"Successfully loaded {thumbnailData.Length} bytes for {assetRequest.RequestType}");
                                return thumbnailData;
                            }
                        }
                        else
                        {
                            LogUserAction("REQUEST_ERROR", $"Unknown catalog type for {assetRequest.CatalogUid} - catalog headers may not be loaded yet");
                        }
                    }
                    break;

                case RequestType.RawBytes:
                    // Load bytes directly from the catalog's Assets API using a known AssetInfo from its manifest
                    if (!string.IsNullOrEmpty(assetRequest.CatalogUid) && !string.IsNullOrEmpty(assetRequest.AssetPath))
                    {
                        // 1) Prefer an externally registered AssetsAPI for this catalog
                        lanrovel.client.CatalogsMgr.IAssetsApi? externalApi = null;
                        // The lock guards only the dictionary lookup. The awaits happen after it
                        // is released, as C# does not allow await inside a lock.
                        lock (m_CallbackLock)
                        {
                            m_ExternalAssetsApis?.TryGetValue(assetRequest.CatalogUid!, out externalApi);
                        }

                        // The external path asks the server for the latest asset info, without
                        // consulting the local manifest. Its bytes are never stored in the disk
                        // cache, so repeat requests for the same key go back to the network.
                        if (externalApi != null)
                        {
                            // Use latest asset info from server (does not require local manifest)
                            var assetInfoExternal = await externalApi.GetLatestAssetInfo(assetRequest.CatalogUid!, assetRequest.AssetPath!);
                            if (assetInfoExternal == null)
                            {
                                DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes (external): Asset not found for catalogUid='{assetRequest.CatalogUid}' assetPath='{assetRequest.AssetPath}'");
                                LogUserAction("REQUEST_ERROR", $"External asset not found: {assetRequest.AssetPath}");
                                return null;
                            }

                            var externalBytes = await externalApi.GetAsBytesAsync(assetRequest.CatalogUid!, assetInfoExternal);
                            // Null and empty byte arrays are treated alike as failure.
                            if (externalBytes != null && externalBytes.Length > 0)
                            {
                                LogUserAction("REQUEST_SUCCESS", $"RawBytes (external) loaded {externalBytes.Length} bytes for {assetRequest.AssetPath}");
                                return externalBytes;
                            }
                            else
                            {
                                DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes (external): Empty bytes for catalogUid='{assetRequest.CatalogUid}' assetPath='{assetRequest.AssetPath}'");
                                return null;
                            }
                        }

                        // 2) Fallback: derive CatalogAssetInfo (to resolve type) from our own CatalogManager's manifest
                        var catalogType = GetCatalogTypeFromHeaders(assetRequest.CatalogUid);
                        // IsNullOrEmpty means an empty type string is also replaced here. The
                        // manifest branches below use ?? and replace only null.
                        if (string.IsNullOrEmpty(catalogType))
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes: Catalog type not in headers for catalogUid='{assetRequest.CatalogUid}' assetPath='{assetRequest.AssetPath}' — defaulting to 'gameproject'");
                            // Headers may not have arrived from the server in a fresh session.
                            // 'gameproject' is the most common user-content catalog type. If it is
                            // wrong the server will return NotFound and we surface a warning.
                            catalogType = "gameproject";
                        }

                        var manifest = await LoadAssetManifestInternal(assetRequest.CatalogUid!, catalogType);
                        if (manifest == null)
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes: Manifest missing for catalogUid='{assetRequest.CatalogUid}' catalogType='{catalogType}' assetPath='{assetRequest.AssetPath}'");
                            LogUserAction("REQUEST_ERROR", $"No manifest available for catalog {assetRequest.CatalogUid}");
                            return null;
                        }

                        // Only OwnAssets is searched, by exact path equality, and Find returns the
                        // first match. An asset listed only in ReferencedAssets, or a path
                        // differing in case, ends up not found.
                        var assetInfo = manifest.OwnAssets?.Find(a => a.AssetPath == assetRequest.AssetPath);
                        if (assetInfo == null)
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes: Asset not found in manifest for catalogUid='{assetRequest.CatalogUid}' assetPath='{assetRequest.AssetPath}'");
                            LogUserAction("REQUEST_ERROR", $"Asset '{assetRequest.AssetPath}' not found in manifest for catalog {assetRequest.CatalogUid}");
                            return null;
                        }

                        // This is the catalog's own assets API, looked up separately from the
                        // external one checked above.
                        var assetsApi = GetAssetsApiForCatalogUid(assetRequest.CatalogUid);
                        if (assetsApi == null)
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes: AssetsApi missing for catalogUid='{assetRequest.CatalogUid}' catalogType='{catalogType}' assetPath='{assetRequest.AssetPath}'");
                            LogUserAction("REQUEST_ERROR", $"AssetsAPI not available");
                            return null;
                        }

                        var bytes = await assetsApi.GetAsBytesAsync(assetRequest.CatalogUid, assetInfo);
                        if (bytes != null && bytes.Length > 0)
                        {
                            var version = GetManifestVersionFromLoadedManifest(assetRequest.CatalogUid);
                            // The cache entry carries the asset version taken from the manifest
                            // entry, so it can be told apart from entries for other versions of
                            // the same asset.
                            StoreToDiskCacheWithErrorHandling(internalKey, bytes,
                                TimeSpan.FromDays(1), assetVersion: assetInfo.Version, version: version);
                            LogUserAction("REQUEST_SUCCESS", $"RawBytes loaded {bytes.Length} bytes for {assetRequest.AssetPath} (version {assetInfo.Version})");
                            return bytes;
                        }
                        else
                        {
                            DLogger.LogWarning(this, $"[LibraryDataManager] RawBytes: Server returned empty bytes for catalogUid='{assetRequest.CatalogUid}' assetPath='{assetRequest.AssetPath}' catalogType='{catalogType}' assetVersion={assetInfo.Version}");
                        }
                    }
                    // Reached when CatalogUid or AssetPath is missing or the server returned empty
                    // bytes. The break then also writes REQUEST_FAILED, so both entries are
                    // logged.
                    LogUserAction("REQUEST_ERROR", $"RawBytes request failed for {assetRequest.CatalogUid}:{assetRequest.AssetPath}");
                    break;

                case RequestType.AssetManifest:
                    // Load asset manifest for catalog
                    if (!string.IsNullOrEmpty(assetRequest.CatalogUid))
                    {
                        // Only a null type falls back to "gameproject"; an empty string is passed
                        // through unchanged.
                        var assetCatalogType = GetCatalogTypeFromHeaders(assetRequest.CatalogUid) ?? "gameproject"; // Default fallback
                        var manifest = await LoadAssetManifestInternal(assetRequest.CatalogUid, assetCatalogType);
                        if (manifest != null)
                        {
                            // The manifest is serialized to indented JSON so the miss path returns
                            // the same byte shape that a later cache hit will.
                            var manifestBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest, Formatting.Indented));
                            StoreToDiskCacheWithErrorHandling(internalKey, manifestBytes,
                                TimeSpan.FromDays(30), version: manifest.Version);
                            LogUserAction("REQUEST_SUCCESS", $"Successfully loaded AssetManifest with {manifest.OwnAssets?.Count ?? 0} own assets, {manifest.ReferencedAssets?.Count ?? 0} referenced assets, version {manifest.Version}");
                            return manifestBytes;
                        }
                    }
                    break;

                case RequestType.FolderManifest:
                    // Load folder manifest for catalog
                    if (!string.IsNullOrEmpty(assetRequest.CatalogUid))
                    {
                        var folderCatalogType = GetCatalogTypeFromHeaders(assetRequest.CatalogUid) ?? "gameproject"; // Default fallback
                        var folderManifest = await LoadFolderManifestInternal(assetRequest.CatalogUid, folderCatalogType);
                        if (folderManifest != null)
                        {
                            var folderManifestBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(folderManifest, Formatting.Indented));
                            // The folder manifest has no version used here, so the catalog's
                            // loaded manifest version is stored with it instead.
                            var version = GetManifestVersionFromLoadedManifest(assetRequest.CatalogUid);
                            StoreToDiskCacheWithErrorHandling(internalKey, folderManifestBytes,
                                TimeSpan.FromDays(30), version: version);
                            LogUserAction("REQUEST_SUCCESS", $"Successfully loaded FolderManifest with {folderManifest.folderAssets?.Count ?? 0} folder assets, {folderManifest.folders?.Count ?? 0} folders, manifest version {version}");
                            return folderManifestBytes;
                        }
                    }
                    break;



                // Any other request type value lands here and then also passes through the
                // REQUEST_FAILED log below.
                default:
                    LogUserAction("REQUEST_UNSUPPORTED", $"Unsupported request type: {assetRequest.RequestType}");
                    break;
            }

            // Every break in the switch ends here, so all unsuccessful non-throwing requests
            // return null.
            LogUserAction("REQUEST_FAILED", $"Failed to load data for {assetRequest.RequestType} request");
            return null;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here, not its stack trace.
            LogUserAction("REQUEST_ERROR", $"Error processing {assetRequest.RequestType} request: {ex.Message}");
            return null;
        }
    }
    #endregion
}
