/*
 * Answers version, timestamp and path questions from the manifests already loaded in
 * m_LoadedManifests, removes or refreshes cached assets whose cached version is behind the
 * manifest, and fetches asset bytes and catalog headers. Reads of m_LoadedManifests happen under
 * m_StateLock, while the memory cache, subscriptions and catalog type registry are used under
 * m_CallbackLock. Validation runs from ValidateRecentlyModifiedCatalogsAsync, which loads each
 * header's manifest and passes it to InvalidateStaleCacheEntriesForCatalogAsync. That method then
 * removes records through CleanupStaleCacheAsync or re-queues subscribers through
 * InvalidateAndRefreshAsync. Byte loading goes through GetBytesByPath, which resolves the asset in
 * the manifest before calling the catalog's assets API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data;

public partial class LibraryDataManager : ILibraryDataManager
{
    /// <summary>Get the manifest version of a catalog from LDM's already-loaded manifest. Returns 0 if not loaded.</summary>
    private int GetManifestVersionFromLoadedManifest(string catalogUid)
    {
        // m_CallbackLock is taken further down while this lock is still held, so this method
        // acquires the two locks in state-then-callback order.
        lock (m_StateLock)
        {
            // An entry whose AssetManifest is null counts as not loaded and falls through to the 0
            // return.
            if (m_LoadedManifests.TryGetValue(catalogUid, out var manifestData) && manifestData.AssetManifest != null)
            {
                // Guardrail: detect m_LoadedManifests desync with memory cache
                try
                {
                    // The fixed "manifest.json" path makes this the memory-cache address of this
                    // catalog's manifest, so only that one entry is compared.
                    string cacheAddr = GetCacheAddress(RequestType.AssetManifest, catalogUid, "manifest.json");
                    lock (m_CallbackLock)
                    {
                        if (m_MemoryCache.TryGetValue(cacheAddr, out var cachedManifest))
                        {
                            // This check only warns. The returned version always comes from
                            // m_LoadedManifests: loaded v5 with cached v6 logs a mismatch and
                            // still returns 5.
                            if (cachedManifest is CatalogManifest memCached && manifestData.AssetManifest.Version != memCached.Version)
                            {
                                DLogger.LogWarning(this, $"[LibraryDataManager] VERSION_MISMATCH: m_LoadedManifests v{manifestData.AssetManifest.Version} != m_MemoryCache v{memCached.Version} for {catalogUid}");
                            }
                        }
                    }
                }
                catch (Exception guardEx)
                {
                    // A failure while comparing is logged and swallowed, so it never prevents the
                    // version from being returned.
                    DLogger.LogWarning(this, $"[LibraryDataManager] VERSION_LOOKUP: Error comparing cache layers for {catalogUid}: {guardEx.Message}");
                }

                return manifestData.AssetManifest.Version;
            }
        }
        // 0 also means "not loaded", so a manifest whose Version is 0 looks the same to callers as
        // an absent one.
        return 0;
    }

    /// <summary>Get the version of a specific asset from the project manifest.</summary>
    private int GetAssetVersionFromLoadedManifest(string catalogUid, string assetPath)
    {
        // Empty arguments return 0 before the lock is taken.
        if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath)) return 0;
        lock (m_StateLock)
        {
            if (m_LoadedManifests.TryGetValue(catalogUid, out var manifestData) && manifestData.AssetManifest != null)
            {
                // Matching a path to a version is left to manifestData.GetAssetVersion.
                return manifestData.GetAssetVersion(assetPath);
            }
        }
        return 0;
    }

    /// <summary>Returns the actual version of the image with the given assetPath, or 0 if manifest not loaded.</summary>
    public int GetAssetVersion(string catalogUid, string assetPath)
    {
        // Public wrapper with no logic of its own, so it has the same 0-on-missing rule.
        return GetAssetVersionFromLoadedManifest(catalogUid, assetPath);
    }

    /// <summary>
    /// Returns the LastModified of the first own asset whose path matches ignoring case. It returns
    /// 0 for empty arguments, an unloaded catalog or a missing asset. ReferencedAssets are not
    /// searched.
    /// </summary>
    public long GetAssetLastModified(string catalogUid, string assetPath)
    {
        if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
            return 0;
        lock (m_StateLock)
        {
            if (m_LoadedManifests.TryGetValue(catalogUid, out var manifestData))
            {
                // The null-conditional chain lets a null entry, manifest or asset list, or null
                // list items, end in the 0 return instead of throwing.
                var asset = manifestData?.AssetManifest?.OwnAssets?.FirstOrDefault(a =>
                    a?.AssetPath != null && string.Equals(a.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase));
                if (asset != null)
                    return asset.LastModified;
            }
        }

        return 0;
    }

    /// <summary>Get an asset path by looking up the catalog's manifest for assets starting with the given prefix.</summary>
    public string FindAssetPathStartingWith(string catalogUid, string pathPrefix)
    {
        // Returns null for empty arguments, an unloaded catalog or no match.
        if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(pathPrefix))
            return null;
        lock (m_StateLock)
        {
            if (m_LoadedManifests.TryGetValue(catalogUid, out var manifestData))
            {
                // The first asset in OwnAssets order whose path starts with the prefix wins,
                // ignoring case. Prefix "icons/a" matches "Icons/Apple.png", and the manifest's
                // own casing is returned.
                var asset = manifestData?.AssetManifest?.OwnAssets?.FirstOrDefault(a =>
                    a?.AssetPath != null && a.AssetPath.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase));
                if (asset != null)
                    return asset.AssetPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Remove disk cache records for assets in this catalog whose cached version is older than the manifest.
    /// Called when a manifest is loaded/updated to invalidate stale image caches.
    /// </summary>
    private async Task InvalidateStaleCacheEntriesForCatalogAsync(string catalogUid, CatalogManifest manifest)
    {
        // Nothing is done without a catalog uid and a manifest.
        if (string.IsNullOrEmpty(catalogUid) || manifest == null)
            return;
        try
        {
            // The map is case-insensitive. ReferencedAssets are written after OwnAssets, so for a
            // path listed in both, the referenced version is the one used.
            var versionByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (manifest.OwnAssets != null)
            {
                foreach (var asset in manifest.OwnAssets)
                {
                    if (!string.IsNullOrEmpty(asset.AssetPath))
                        versionByPath[asset.AssetPath] = asset.Version;
                }
            }
            if (manifest.ReferencedAssets != null)
            {
                foreach (var asset in manifest.ReferencedAssets)
                {
                    if (!string.IsNullOrEmpty(asset.AssetPath))
                        versionByPath[asset.AssetPath] = asset.Version;
                }
            }
            // Every disk record is read and filtered by catalog in the loop, so the cost grows
            // with the whole disk cache, not just this catalog.
            var allRecords = await m_DiskCacheManager.GetAllRecordsAsync();
            int removed = 0;
            int refreshed = 0;
            foreach (var record in allRecords)
            {
                if (!string.Equals(record.CatalogUid, catalogUid, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrEmpty(record.AssetPath))
                    continue;
                // A record whose path is no longer in the manifest is removed whatever its
                // version.
                if (!versionByPath.TryGetValue(record.AssetPath, out var manifestVersion))
                {
                    await CleanupStaleCacheAsync(record);
                    removed++;
                    continue;
                }
                // Only strictly older, known versions count as stale. Cached 3 against manifest 5
                // is acted on. Cached 5, 6, or 0 (unknown) is kept.
                if (record.AssetVersion > 0 && record.AssetVersion < manifestVersion)
                {
                    string staleAddress = GetCacheAddress(record.RequestKey.Type, catalogUid, record.AssetPath);
                    // If the address still has active subscribers, the asset is reloaded so they
                    // receive new data. Otherwise the stale record is simply deleted.
                    if (HasActiveSubscriptions(staleAddress))
                    {
                        await InvalidateAndRefreshAsync(catalogUid, record.AssetPath, record.RequestKey);
                        refreshed++;
                    }
                    else
                    {
                        await CleanupStaleCacheAsync(record);
                        removed++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including reading the disk records, is logged and swallowed. Records
            // already handled before the failure stay removed.
            DLogger.LogWarning(this, $"[LibraryDataManager] InvalidateStaleCacheEntriesForCatalogAsync failed for '{catalogUid}': {ex.Message}");
        }
    }

    /// <summary>
    /// Remove an asset from the sidecar cache and refresh the UI by re-loading with a high-priority forced request.
    /// </summary>
    private async Task InvalidateAndRefreshAsync(string catalogUid, string assetPath, LibraryRequestKey requestKey)
    {
        try
        {
            // The address is built from the key's type, catalog and path, the same inputs the
            // caller used for HasActiveSubscriptions.
            string cacheAddress = GetCacheAddress(requestKey.Type, catalogUid, assetPath);
            // Step 1: Remove the stale version (memory + disk)
            lock (m_CallbackLock)
            {
                // Both memory entries, by request key and by address, are dropped inside one hold
                // of m_CallbackLock.
                RemoveFromMemoryCache(requestKey);
                m_MemoryCache.Remove(cacheAddress); // Ensure completed callbacks get re-fired
            }
            // The disk removal is awaited, and C# forbids await inside a lock body, so it runs
            // after the lock is released.
            await m_DiskCacheManager.RemoveAsync(requestKey);
            // Step 2: Capture only callbacks still subscribed to this exact cache address
            HashSet<string> currentSubscribers;
            lock (m_CallbackLock)
            {
                // m_ActiveSubscriptions maps an address to a set of provider ids. A missing
                // address leaves currentSubscribers null, and then nothing is re-queued.
                m_ActiveSubscriptions.TryGetValue(cacheAddress, out currentSubscribers);
            }
            if (currentSubscribers != null && currentSubscribers.Count > 0)
            {
                var subsToRefresh = new List<(long subId, string providerId, AssetRequestCallback callback, RequestType type)>();
                lock (m_CallbackLock)
                {
                    foreach (var kvp in m_Subscriptions)
                    {
                        var sub = kvp.Value;
                        // Item1 carries the subscription's type, catalog and path, and Item2 its
                        // provider id. The == comparisons are ordinal and case-sensitive, while
                        // the manifest lookups elsewhere ignore case.
                        if (sub.Item1.CatalogUid == catalogUid
                            && sub.Item1.AssetPath == assetPath
                            && currentSubscribers.Contains(sub.Item2))
                        {
                            // Matches are copied out under the lock, so new requests start only
                            // after the lock is released.
                            subsToRefresh.Add((kvp.Key, sub.Item2, sub.Item3, sub.Item1.Type));
                        }
                    }
                }

                // Step 3: Re-queue each visible subscriber as a high-priority forced request
                foreach (var (subId, providerId, callback, requestType) in subsToRefresh)
                {
                    // Each subscriber's own request type gets a fresh address-based key.
                    // Subscribers of different types on the same path therefore get separate
                    // requests.
                    var refreshKey = LibraryRequestKey.CreateAddressBased(requestType, catalogUid, assetPath);
                    // High priority places the reload ahead of normal traffic. RequestTime uses
                    // local time.
                    var staleRequest = new AssetRequest
                    {
                        RequestType = requestType,
                        CatalogUid = catalogUid,
                        AssetPath = assetPath,
                        Priority = RequestPriority.High,
                        RequestTime = DateTime.Now,
                        InternalKey = refreshKey
                    };

                    // Fire-and-forget: don't block the manifest reload loop
                    _ = ProcessUnifiedRequestAsync(staleRequest, refreshKey);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from any step are logged and swallowed. Steps that already ran, such as the
            // memory and disk removal, are not undone.
            DLogger.LogWarning(this, $"[LibraryDataManager] InvalidateAndRefreshAsync failed for '{catalogUid}:{assetPath}': {ex.Message}");
        }
    }

    /// <summary>
    /// Remove a specific cache record from memory and disk caches.
    /// Used to invalidate stale entries when manifest versions change.
    /// </summary>
    private async Task CleanupStaleCacheAsync(CacheRecord record)
    {
        try
        {
            // A record whose key has no MD5 is left untouched in both memory and disk.
            if (record.RequestKey.MD5 != null)
            {
                lock (m_CallbackLock)
                {
                    RemoveFromMemoryCache(record.RequestKey);
                }
                await m_DiskCacheManager.RemoveAsync(record.RequestKey);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so one bad record does not stop the caller's
            // loop.
            DLogger.LogWarning(this, $"[LibraryDataManager] CleanupStaleCacheAsync failed for record '{record.RequestKey}': {ex.Message}");
        }
    }

    /// <summary>
    /// Check all catalogs in the loaded headers and verify manifest versions.
    /// Cleans up stale cache entries for any catalogs whose manifests are out of date.
    /// </summary>
    private async Task ValidateRecentlyModifiedCatalogsAsync(CancellationToken token)
    {
        // Validation needs headers already in the memory cache. It never fetches them, so on a
        // cold cache it returns without doing anything.
        try
        {
            // Get catalog headers from the in-memory cache
            string catalogHeadersAddress = GetCacheAddress(RequestType.CatalogHeaders, "", "");
            
            // First, try to get from memory cache
            List<CatalogHeaderInfo> catalogHeaders = null;
            lock (m_CallbackLock)
            {
                if (m_MemoryCache.TryGetValue(catalogHeadersAddress, out var memCached))
                {
                    // The `as` cast gives null if the cached object is not a header list, which is
                    // treated the same as a cache miss.
                    catalogHeaders = memCached as List<CatalogHeaderInfo>;
                }
            }
            
            // If memory cache doesn't have headers (common during startup), skip this check
            if (catalogHeaders == null || catalogHeaders.Count() == 0)
            {
                DLogger.Log(this, "[LibraryDataManager] ValidateRecentlyModifiedCatalogsAsync: no headers loaded yet");
                return;
            }
            
            // ToList creates a new list, so the loop walks a snapshot unaffected by later changes
            // to the cached list.
            var headersToValidate = catalogHeaders.ToList();
            
            if (headersToValidate.Count() == 0)
                return;
            
            // Validate each catalog's manifest version against cached images
            foreach (var header in headersToValidate)
            {
                // Cancellation is checked only between catalogs. A manifest load already in
                // progress gets the token itself.
                if (token.IsCancellationRequested) break;
                
                // Catalogs are processed one at a time. A null manifest skips the stale-cache pass
                // for that catalog.
                var manifest = await LoadAssetManifestInternal(header.Id, header.Type, token);
                if (manifest != null)
                {
                    await InvalidateStaleCacheEntriesForCatalogAsync(header.Id, manifest);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors end the whole pass. Catalogs already processed keep their changes.
            DLogger.LogWarning(this, $"[LibraryDataManager] ValidateRecentlyModifiedCatalogsAsync failed: {ex.Message}");
        }
    }

    /// <summary>Get catalog type from the type registry or the pre-loaded headers</summary>
    private string GetCatalogTypeFromHeaders(string catalogUid)
    {
        // Lookup order is the type registry first, then the cached headers. It returns null when
        // neither has the catalog, or on any exception.
        try
        {
            int registrySize = 0;
            // O(1) lookup from the catalog type registry
            lock (m_CallbackLock) 
            { 
                // The registry size is captured only for the log messages below.
                registrySize = m_NewCatalogTypeRegistry.Count;
                if (m_NewCatalogTypeRegistry.TryGetValue(catalogUid, out var regType))
                {
                    DLogger.Log(this, $"[LibraryDataManager] GetCatalogTypeFromHeaders: found in registry catalogUid='{catalogUid}' catalogType='{regType}' registryCount={registrySize} ldmInstance={GetHashCode()}");
                    return regType;
                }
            }
            
            var catalogHeadersAddress = GetCacheAddress(RequestType.CatalogHeaders, "", "");
            
            List<CatalogHeaderInfo> catalogHeaders = null;
            lock (m_CallbackLock)
            {
                if (m_MemoryCache.TryGetValue(catalogHeadersAddress, out var cachedObj))
                {
                    catalogHeaders = cachedObj as List<CatalogHeaderInfo>;
                }
            }

            if (catalogHeaders != null)
            {
                var headerCount = catalogHeaders.Count;
                // Header ids are matched exactly and case-sensitively, and the first match wins.
                var header = catalogHeaders.FirstOrDefault(h => h.Id == catalogUid);
                if (header != null)
                {
                    DLogger.Log(this, $"[LibraryDataManager] GetCatalogTypeFromHeaders: found in headers catalogUid='{catalogUid}' catalogType='{header.Type}' headerCount={headerCount} registryCount={registrySize} ldmInstance={GetHashCode()}");
                    return header.Type;
                }
                else
                {
                    DLogger.LogWarning(this, $"[LibraryDataManager] GetCatalogTypeFromHeaders: No header found for catalogUid '{catalogUid}' headerCount={headerCount} registryCount={registrySize} ldmInstance={GetHashCode()}");
                }
            }
            else
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] GetCatalogTypeFromHeaders: catalogHeaders is null (headers not loaded yet) catalogUid='{catalogUid}' registryCount={registrySize} ldmInstance={GetHashCode()}");
            }

            return null;
        }
        catch (Exception ex)
        {
            // Exceptions are reported through LogUserAction as REQUEST_ERROR and turned into null,
            // so callers see them as "type unknown".
            LogUserAction("REQUEST_ERROR", $"Error getting catalog type for {catalogUid}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the bytes with the asset's manifest version, or (null, 0) for every failure. The
    /// ArgumentExceptions below are caught by this same try, so they are logged rather than
    /// propagated.
    /// </summary>
    private async Task<(byte[] data, int version)> GetBytesByPath(string catalogUid, string assetPath, string catalogType, CancellationToken cancellationToken)
    {
        try
        {
            // Input validation
            if (string.IsNullOrEmpty(catalogUid))
                throw new ArgumentException("catalogUid cannot be null or empty", nameof(catalogUid));
            
            if (string.IsNullOrEmpty(assetPath))
                throw new ArgumentException("assetPath cannot be null or empty", nameof(assetPath));
            
            if (string.IsNullOrEmpty(catalogType))
                throw new ArgumentException("catalogType cannot be null or empty", nameof(catalogType));
            
            // Load the asset manifest
            var manifest = await LoadAssetManifestInternal(catalogUid, catalogType, cancellationToken);
            
            if (manifest == null)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] GetBytesByPath: No manifest available for catalog {catalogUid}");
                return (null, 0);
            }
            
            // Find the actual asset info using case-insensitive path match
            var assetInfo = manifest.OwnAssets?.Find(a => string.Equals(a.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase));
            
            if (assetInfo == null)
            {
                // A count of -1 in the log means OwnAssets was null rather than empty. Every path
                // in the manifest is joined into the message.
                var assetCount = manifest.OwnAssets?.Count ?? -1;
                var paths = manifest.OwnAssets != null ? string.Join(", ", manifest.OwnAssets.Select(a => a.AssetPath)) : "(null)";
                DLogger.LogWarning(this, $"[LibraryDataManager] GetBytesByPath: Asset '{assetPath}' not found in manifest for catalog {catalogUid}. OwnAssets count={assetCount}, version={manifest.Version}, paths=[{paths}]");
                return (null, 0);
            }
            
            
            // Get the assets API for the catalog and fetch the binary data directly
            var assetsApi = GetAssetsApiForCatalogUid(catalogUid);
            if (assetsApi == null)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] GetBytesByPath: AssetsApi not available for catalog '{catalogUid}'");
                return (null, 0);
            }
            
            // The manifest's asset record is passed to the API, not the raw path.
            var data = await assetsApi.GetAsBytesAsync(catalogUid, assetInfo);
            if (data == null || data.Length == 0)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] GetBytesByPath: No data received for asset '{assetPath}' in catalog {catalogUid}");
                return (null, 0);
            }
            
            // The version comes from the manifest used for the lookup, not from the downloaded
            // data.
            return (data, assetInfo.Version);
        }
        catch (Exception ex)
        {
            LogAssetReadFailure($"[LibraryDataManager] GetBytesByPath error for '{assetPath}' in catalog {catalogUid}: {ex.Message}", ex);
            return (null, 0);
        }
    }

    /// <summary>
    /// Thin wrapper that passes the caller's catalog type and returns the same (data, version)
    /// pair, with (null, 0) on failure.
    /// </summary>
    private async Task<(byte[] data, int version)> LoadImageDataInternalWithType(string catalogUid, string assetPath, string catalogType, CancellationToken cancellationToken = default)
    {
        try
        {
            // GetBytesByPath already turns its own exceptions into (null, 0), so this catch only
            // handles failures outside that method.
            return await GetBytesByPath(catalogUid, assetPath, catalogType, cancellationToken);
        }
        catch (Exception ex)
        {
            LogAssetReadFailure($"[LibraryDataManager] Error loading image data for {assetPath}: {ex.Message}", ex);
            return (null, 0);
        }
    }

    /// <summary>
    /// The catalog type comes only from m_LoadedManifests. This path therefore returns null until
    /// the catalog's manifest has been loaded, even if the registry or headers know the type.
    /// </summary>
    private async Task<byte[]> LoadImageDataInternal(string catalogUid, string assetPath, CancellationToken cancellationToken)
    {
        try
        {
            // Determine catalog type from the loaded manifest
            string catalogType = null;
            lock (m_StateLock)
            {
                if (m_LoadedManifests.TryGetValue(catalogUid, out var manifestData))
                {
                    catalogType = manifestData.CatalogType;
                }
            }

            // Without a known type nothing is fetched and null is returned.
            if (string.IsNullOrEmpty(catalogType))
            {
                // Could not determine catalog type - Skip instead of guessing
                DLogger.LogWarning(this, $"[LibraryDataManager] Unknown catalog type for image loading: {catalogUid}:{assetPath}");
                return null; 
            }

            // Use path-based loading
            var (data, _) = await GetBytesByPath(catalogUid, assetPath, catalogType, cancellationToken);
            
            // An empty or null result is only logged. The value is still returned as is.
            if (data == null || data.Length == 0)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] No image data received for {assetPath}");
            }

            // Returns the bytes from GetBytesByPath unchanged, which can be null or empty.
            return data;
        }
        catch (Exception ex)
        {
            LogAssetReadFailure($"[LibraryDataManager] Error loading image data for {assetPath}: {ex.Message}", ex);
            return null;
        }
    }

    /// <summary>
    /// Image collection and game project headers are fetched concurrently. Both tasks are complete
    /// after WhenAll, so reading Result does not block.
    /// </summary>
    private async Task<List<CatalogHeaderInfo>> FetchCatalogHeadersInternal(CancellationToken cancellationToken)
    {
        
        var headers = new List<CatalogHeaderInfo>();

        // Fetch both image collections and game projects in parallel
        var imageCollectionsTask = FetchImageCollectionHeaders(cancellationToken);
        var gameProjectsTask = FetchGameProjectHeaders(cancellationToken);

        await Task.WhenAll(imageCollectionsTask, gameProjectsTask);

        // Image collections are added before game projects.
        headers.AddRange(imageCollectionsTask.Result);
        // OrderBy is a stable sort, so headers with equal names keep this image-collections-first
        // order.
        headers.AddRange(gameProjectsTask.Result);

        // Sort by name for consistent ordering
        return headers.OrderBy(h => h.Name).ToList();
    }

    /// <summary>
    /// Returns an empty list, not null, when the catalog system is unavailable, the API is null, or
    /// the search throws. Errors are logged, never thrown.
    /// </summary>
    private async Task<List<CatalogHeaderInfo>> FetchImageCollectionHeaders(CancellationToken cancellationToken)
    {
        var headers = new List<CatalogHeaderInfo>();

        try
        {
            // Check if CatalogSystem is available before attempting to fetch
            if (!m_LibraryManager.IsCatalogSystemAvailable)
            {
                DLogger.Log(this, "[LibraryDataManager] CatalogSystem not available for ImageCollections (pre-auth boot)");
                return headers;
            }

            var catalogApi = m_LibraryManager.GetImageCollectionsCatalogApi();
            if (catalogApi == null)
            {
                DLogger.LogWarning(this, "[LibraryDataManager] ImageCollectionsApi is null");
                return headers;
            }

            // Search for all image collections (discovery: limit numbers from config so we don't underfetch)
            var searchCriteria = new ImageCollectionSearchCriteria
            {
                PageSize = m_Config.CatalogHeaderPageSize,
                SortBy = "last_modified_at",
                SortDirection = "desc"
            };

            var result = await catalogApi.Search(searchCriteria);
            // A null result or item list leaves the header list empty.
            if (result?.Items != null)
            {
                foreach (var catalog in result.Items)
                {
                    // CreatedAt is read as Unix seconds, so CreatedDate holds the UTC clock value.
                    // IsPublic is false only when AllUsers is exactly "none", so it is true when
                    // AccessControl is null. A missing manifest gives ManifestVersion 0.
                    headers.Add(new CatalogHeaderInfo
                    {
                        Id = catalog.Uid,
                        Name = catalog.Name,
                        Type = "imagecollection",
                        Description = catalog.Description ?? "",
                        Owner = catalog.CreatedByUsername ?? "Unknown",
                        CreatedDate = DateTimeOffset.FromUnixTimeSeconds(catalog.CreatedAt).DateTime,
                        IsPublic = catalog.AccessControl?.AllUsers != "none",
                        LastModifiedAt = catalog.LastModifiedAt,
                        ManifestVersion = catalog.Manifest != null ? catalog.Manifest.Version : 0
                    });
                }
                
            }
        }
        catch (Exception ex)
        {
            // A failure partway through the item loop still returns the headers added before it.
            DLogger.LogError(this, $"[LibraryDataManager] Error fetching ImageCollection headers: {ex.Message}");
        }

        return headers;
    }
}
