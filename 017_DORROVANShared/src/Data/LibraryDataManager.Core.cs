/*
 * Loads and caches library data (visual asset bytes, thumbnails and catalog headers), checking the
 * disk or memory cache before fetching from the server through the request manager or the catalog
 * assets APIs. Construction resolves a cache storage, builds the request manager from the resolved
 * config, subscribes to its start and completion events, and tries once to resolve the GameProject
 * and ImageCollection assets APIs. That resolution is retried on demand when either API is still
 * null. InitializeAsync must run first: it checks the cache code version and context, starts a
 * status timer, sets the initialized flag, loads catalog headers, then starts background
 * validation of recently modified catalogs. Externally registered assets APIs and the catalog type
 * registry are read and written under m_CallbackLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
// Using aliases to avoid ambiguity between shared models and client models
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Data.Cache;

namespace DORROVAN.Shared.Data
{
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, Services.IDiagnosticProvider
    {
        #region Fields and Properties
        
        /// <summary>
        /// Linked into InitializeAsync's token, so cancelling this source cancels the startup
        /// header load and the background validation as well as the caller's own token.
        /// </summary>
        private readonly CancellationTokenSource m_MasterCancellationTokenSource = new CancellationTokenSource();
        
        // Manifest storage
        private readonly Dictionary<string, ProjectManifestData> m_LoadedManifests = new Dictionary<string, ProjectManifestData>();
        
        // Visual asset queue state tracking
        private readonly Dictionary<string, List<VisualAssetInfo>> m_VisualAssetQueues = new Dictionary<string, List<VisualAssetInfo>>();
        private readonly HashSet<string> m_VisibleAssetPaths = new HashSet<string>();
        private readonly object m_StateLock = new object();
        
        // Memory cache for lightweight catalog objects
        private readonly Dictionary<string, object> m_MemoryCache = new Dictionary<string, object>();
        
        /// <summary>
        /// Registry of catalog types registered through RegisterNewCatalogType.
        /// Maps catalogUid -> catalogType (e.g., "abc123" -> "cardtemplate")
        /// </summary>
        private readonly Dictionary<string, string> m_NewCatalogTypeRegistry = new Dictionary<string, string>();
        
        private readonly ConcurrentDictionary<string, SemaphoreSlim> m_PathSaveLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        // Per-catalog save limiters
        private readonly ConcurrentDictionary<string, SemaphoreSlim> m_CatalogSaveLimiters =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        // In-flight per-asset manifest loads
        private readonly ConcurrentDictionary<string, Task<lanrovel.shared.CatalogsMgr.Models.CatalogManifest>> m_InFlightAssetManifestLoads =
            new ConcurrentDictionary<string, Task<lanrovel.shared.CatalogsMgr.Models.CatalogManifest>>();

        // Catalogs deleted locally
        private readonly HashSet<string> m_KnownDeletedCatalogs = new HashSet<string>();

        // Tombstones for deleted assets
        private readonly ConcurrentDictionary<string, DateTime> m_Tombstones = new ConcurrentDictionary<string, DateTime>();

        private long m_SubscriptionSeq = 1;
        /// <summary>
        /// Keyed by subscription id; besides the request key, request id and callback, each entry
        /// keeps the caller's source file and line for diagnostics.
        /// </summary>
        private readonly Dictionary<long, (LibraryRequestKey key, string requestId, AssetRequestCallback callback, string sourceFile, int sourceLine)> m_Subscriptions =
            new Dictionary<long, (LibraryRequestKey, string, AssetRequestCallback, string, int)>();
        /// <summary>
        /// Reverse index from a (catalog, asset) pair to its subscription ids, so every subscriber
        /// of one asset can be found without scanning m_Subscriptions.
        /// </summary>
        private readonly Dictionary<(string CatalogUid, string AssetPath), HashSet<long>> m_SubscriptionsByAsset =
            new Dictionary<(string CatalogUid, string AssetPath), HashSet<long>>();
        
        // Recently cancelled subscriptions per (CatalogUid, AssetPath)
        private readonly Dictionary<(string CatalogUid, string AssetPath), List<CancelledSubscriptionInfo>> m_RecentlyCancelledSubs =
            new Dictionary<(string, string), List<CancelledSubscriptionInfo>>();

        // User action log for diagnostics
        private readonly List<string> m_UserActionLog = new();
        
        // Request state management
        private readonly Dictionary<LibraryRequestKey, AssetRequest> m_ActiveRequests = new();

        // Callback consolidation state tracking
        private readonly object m_CallbackLock = new object();
        private readonly Dictionary<string, HashSet<string>> m_ActiveSubscriptions = new Dictionary<string, HashSet<string>>();
        
        #endregion
        
        #region Private Methods

        /// <summary>
        /// Load visual asset data from server
        /// </summary>
        private async Task<byte[]?> LoadVisualAssetDataAsync(string catalogUid, string assetPath, LibraryRequestKey requestKey, RequestPriority priority)
        {
            // Wall-clock timestamps are used here only to compute the durations written to the
            // user action log.
            var requestStartTime = DateTime.Now;
            LogUserAction("ASSET_REQUEST_START", $"Requesting visual asset '{assetPath}' with {priority} priority");
            
            try
            {
                // Check disk cache first
                var cacheCheckStart = DateTime.Now;
                // A non-null disk cache result is returned straight away, even when it is an empty
                // array, and the network is not contacted.
                var cachedData = await m_DiskCacheManager.GetAsync(requestKey);
                var cacheCheckDuration = DateTime.Now - cacheCheckStart;
                
                if (cachedData != null)
                {
                    var cacheDuration = DateTime.Now - requestStartTime;
                    LogUserAction("ASSET_CACHE_HIT", $"Cache hit for visual asset '{assetPath}' in {cacheDuration.TotalMilliseconds:F0}ms (cache: {cacheCheckDuration.TotalMilliseconds:F0}ms, {cachedData.Length} bytes)");
                    OnCacheHit?.Invoke("VisualAsset", $"{catalogUid}:{assetPath}", cachedData.Length);
                    return cachedData;
                }
                
                LogUserAction("ASSET_CACHE_MISS", $"Cache miss for visual asset '{assetPath}' - requesting from network");
                
                // Request from server through our priority queue
                var networkStartTime = DateTime.Now;
                // On a miss the load goes through the request manager, keyed by the request key's
                // MD5 and ranked by priority; the lambda passes the manager's cancellation token
                // on to LoadImageDataInternal.
                var data = await m_RequestManager.RequestAsync(
                    requestKey.MD5,
                    priority,
                    async (ct) => await LoadImageDataInternal(catalogUid, assetPath, ct),
                    description: requestKey.Description,
                    reason: $"Loading visual asset - {priority} priority"
                );
                var networkDuration = DateTime.Now - networkStartTime;
                var totalDuration = DateTime.Now - requestStartTime;
                
                // Only non-empty data is written to the disk cache and logged as a network
                // success; null or an empty array is returned as-is and leaves the cache
                // untouched.
                if (data != null && data.Length > 0)
                {
                    // Cache to disk for future use — with error handling so a catalog-index
                    // failure doesn't discard the already-fetched data
                    StoreToDiskCacheWithErrorHandling(requestKey, data);
                    LogUserAction("ASSET_NETWORK_SUCCESS", $"Network loaded visual asset '{assetPath}' in {totalDuration.TotalMilliseconds:F0}ms (network: {networkDuration.TotalMilliseconds:F0}ms, {data.Length} bytes)");
                }
                
                return data;
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, is logged and turned into null, so
                // callers cannot tell a failure apart from a missing asset.
                LogUserAction("ASSET_REQUEST_ERROR", $"Error loading visual asset '{assetPath}': {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Load thumbnail data from server.
        /// Uses the disk-cache-first pattern consistent with LoadVisualAssetDataAsync.
        /// </summary>
        private async Task<byte[]?> LoadThumbnailDataAsync(string catalogUid, string assetPath, LibraryRequestKey requestKey, RequestPriority priority)
        {
            // On a cache miss the server fetch is awaited directly rather than queued through
            // m_RequestManager.
            try
            {
                // Check disk cache first
                var cachedData = await m_DiskCacheManager.GetAsync(requestKey);
                if (cachedData != null)
                {
                    // Reported with the "Thumbnail" category, so cache-hit listeners can tell
                    // thumbnails apart from full visual assets that share the catalog:path label.
                    OnCacheHit?.Invoke("Thumbnail", $"{catalogUid}:{assetPath}", cachedData.Length);
                    return cachedData;
                }

                // Cache miss — fetch from server
                var data = await LoadThumbnailDataFromServerAsync(catalogUid, assetPath);

                // Populate disk cache on success (with error handling)
                if (data != null && data.Length > 0)
                {
                    // Thumbnails use a 1-day expiry, tagged with the asset and manifest versions
                    var assetVersion = GetAssetVersionFromLoadedManifest(catalogUid, assetPath);
                    var manifestVersion = GetManifestVersionFromLoadedManifest(catalogUid);
                    StoreToDiskCacheWithErrorHandling(requestKey, data, TimeSpan.FromDays(1), assetVersion, manifestVersion);
                }

                return data;
            }
            catch (Exception ex)
            {
                // Errors are logged and mapped to null, matching the visual asset loader's
                // contract of returning null on failure.
                DLogger.LogError(this, $"[LibraryDataManager] Error loading thumbnail for {assetPath}: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Load catalog headers from server and store them in the memory cache.
        /// Returns an empty list on failure.
        /// </summary>
        private async Task<List<CatalogHeaderInfo>> LoadCatalogHeadersDataAsync(LibraryRequestKey requestKey, RequestPriority priority)
        {
            try
            {
                // Called with a default token, so this fetch cannot be cancelled; the request key
                // only serves as the memory cache key.
                var headers = await FetchCatalogHeadersInternal(default);
                // A null or empty result is not written, so headers cached earlier under the same
                // key stay in place.
                if (headers != null && headers.Count > 0)
                {
                    StoreInMemoryCache(requestKey, headers);
                }
                // Null is mapped to an empty list, so callers get a list even when the server
                // returned nothing.
                return headers ?? new List<CatalogHeaderInfo>();
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error loading catalog headers: {ex.Message}");
                return new List<CatalogHeaderInfo>();
            }
        }
        
        /// <summary>
        /// Load the thumbnail bytes for a single asset from the server.
        /// </summary>
        private async Task<byte[]?> LoadThumbnailDataFromServerAsync(string catalogUid, string assetPath)
        {
            try
            {
                // When the catalog headers do not know the catalog type, the fetch falls back to
                // "gameproject", so assets of unknown catalogs go through the GameProject path.
                var catalogType = GetCatalogTypeFromHeaders(catalogUid) ?? "gameproject";
                // Only the image bytes are used; the second tuple element is discarded.
                var (imageData, _) = await LoadImageDataInternalWithType(catalogUid, assetPath, catalogType);
                return imageData;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Error loading thumbnail for {assetPath}: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Load catalog headers from server and store them in the memory cache
        /// </summary>
        private async Task<object> LoadCatalogHeadersDataInternal()
        {
            try
            {
                // Builds the same address-based CatalogHeaders key as LoadCatalogHeadersAsync, so
                // both methods write to one memory cache slot.
                var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.CatalogHeaders);
                LogUserAction("CATALOG_HEADERS_REQUEST", "Loading catalog headers from server");
                
                var headers = await FetchCatalogHeadersInternal(default);
                if (headers != null && headers.Count > 0)
                {
                    StoreInMemoryCache(requestKey, headers);
                    LogUserAction("CATALOG_HEADERS_SUCCESS", $"Successfully loaded {headers.Count} catalog headers");
                    // The list is returned as object; callers have to cast it back to
                    // List<CatalogHeaderInfo>.
                    return headers;
                }
                
                // An empty or null result is logged as a failure and answered with a fresh empty
                // list, without touching the memory cache.
                LogUserAction("CATALOG_HEADERS_FAILED", "Failed to load catalog headers - no data returned");
                return new List<CatalogHeaderInfo>();
            }
            catch (Exception ex)
            {
                LogUserAction("CATALOG_HEADERS_ERROR", $"Error loading catalog headers: {ex.Message}");
                return new List<CatalogHeaderInfo>();
            }
        }
        #endregion

        #region Construction and AssetsApi

        /// <summary>
        /// The disk cache is created from the arguments before the chained constructor body runs,
        /// so a missing cache root throws before the instance counter is increased.
        /// </summary>
        public LibraryDataManager(DORROVAN.Shared.Services.ILibraryManagerService libraryManager, DORROVAN.Shared.Services.IMainThreadDispatcher mainThreadDispatcher, string cacheRootPath, LibraryLoadingConfig? config = null, DORROVAN.Shared.Services.IJsonSerializer? jsonSerializer = null)
            : this(libraryManager, mainThreadDispatcher, CreateDiskCache(cacheRootPath, config), config, jsonSerializer)
        {
        }

        public LibraryDataManager(DORROVAN.Shared.Services.ILibraryManagerService libraryManager, DORROVAN.Shared.Services.IMainThreadDispatcher mainThreadDispatcher, DORROVAN.Shared.Data.Cache.ICacheStorage cacheStorage, LibraryLoadingConfig? config = null, DORROVAN.Shared.Services.IJsonSerializer? jsonSerializer = null)
        {
            // The static counter grows with each construction; every instance after the first logs
            // a warning with its creation stack trace.
            s_InstanceCount++;
            m_InstanceId = s_InstanceCount;
            DLogger.Log(this, $"[LDM_INSTANCE] NEW LibraryDataManager created - InstanceId={m_InstanceId}, TotalInstances={s_InstanceCount}");
            
            if (s_InstanceCount > 1)
            {
                var creationStack = Environment.StackTrace;
                DLogger.LogWarning(this, $"[LDM_INSTANCE] WARNING: Multiple LibraryDataManager instances detected! InstanceId={m_InstanceId}, Total={s_InstanceCount}. This may cause 409 Conflict errors from concurrent saves!\nCreation stack:\n{creationStack}");
            }
            
            // The library manager and cache storage are required. The dispatcher is stored as
            // given, and the serializer and config fall back to defaults.
            m_LibraryManager = libraryManager ?? throw new ArgumentNullException(nameof(libraryManager));
            m_MainThreadDispatcher = mainThreadDispatcher;
            m_JsonSerializer = jsonSerializer ?? DORROVAN.Shared.Services.NewtonsoftJsonSerializer.Instance;
            m_Config = config ?? LibraryLoadingConfig.CreateDefault();
            // The config has to be resolved on the line above first, because the request manager
            // is built from it.
            m_RequestManager = new LibraryRequestManager(m_Config);
            m_DiskCacheManager = cacheStorage ?? throw new ArgumentNullException(nameof(cacheStorage));
            
            // Handlers are attached before any request can be issued, so the first request's start
            // and completion events are observed.
            m_RequestManager.OnRequestCompleted += OnRequestCompleted;
            m_RequestManager.OnRequestStarted += OnRequestStarted;
            
            // If the catalog system is not yet available this leaves both assets APIs null;
            // EnsureAssetsApiAvailable retries later.
            InitializeCachedAssetsApi();
        }

        private static DORROVAN.Shared.Data.Cache.ICacheStorage CreateDiskCache(string cacheRootPath, LibraryLoadingConfig? config)
        {
            // The config is resolved separately here because this static helper runs before the
            // constructor assigns m_Config.
            config = config ?? LibraryLoadingConfig.CreateDefault();
            string rootPath;
            // A non-empty CacheRootOverride takes precedence, and cacheRootPath is only required
            // without one. For example, an empty override with a null path throws
            // ArgumentNullException, while an override of "X" with a null path creates the cache
            // at "X".
            if (!string.IsNullOrEmpty(config.CacheRootOverride))
            {
                rootPath = config.CacheRootOverride;
            }
            else
            {
                rootPath = cacheRootPath ?? throw new ArgumentNullException(nameof(cacheRootPath));
            }
            return new DORROVAN.Shared.Data.Cache.DiskCacheManager(rootPath);
        }

        /// <summary>
        /// Resolve the shared GameProject and ImageCollection AssetsApi instances.
        /// </summary>
        private void InitializeCachedAssetsApi()
        {
            // Exceptions are logged and swallowed, so a failed attempt leaves the APIs null and
            // later lookups retry through EnsureAssetsApiAvailable.
            try
            {
                if (m_LibraryManager != null && m_LibraryManager.IsCatalogSystemAvailable)
                {
                    // The GameProject assets API comes from the "projects" catalog API.
                    var projectsApi = m_LibraryManager.GetCatalogApi<lanrovel.shared.CatalogsMgr.Models.GameProject>("projects");
                    m_CachedAssetsApi = projectsApi?.GetAssetsApi();
                    
                    var imageCollectionsApi = m_LibraryManager.GetImageCollectionsCatalogApi();
                    m_CachedImageCollectionAssetsApi = imageCollectionsApi?.GetAssetsApi();
                    
                    // A missing GameProject API is logged as an error. Because the check below
                    // also fires whenever either API is null, the same case additionally produces
                    // the partial-initialization warning.
                    if (m_CachedAssetsApi == null)
                    {
                        DLogger.LogError(this, "[LibraryDataManager] InitializeCachedAssetsApi: GameProject AssetsApi is null; refusing CardTemplate fallback");
                    }
                    
                    if (m_CachedAssetsApi == null || m_CachedImageCollectionAssetsApi == null)
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] Partial AssetApi initialization - GameProject: {m_CachedAssetsApi != null}, ImageCollection: {m_CachedImageCollectionAssetsApi != null}");
                    }
                }
                else
                {
                    DLogger.Log(this, "[LibraryDataManager] CatalogSystem not available for AssetApi initialization (will retry post-auth)");
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[LibraryDataManager] Exception initializing cached AssetApis: {ex.Message}");
            }
        }

        private lanrovel.client.CatalogsMgr.IAssetsApi? GetAssetsApiForCatalogType(string catalogType)
        {
            // The match is exact and case-sensitive; every other type, including unrecognised
            // ones, resolves to the GameProject assets API.
            if (catalogType == "imagecollection")
            {
                return m_CachedImageCollectionAssetsApi;
            }
            return m_CachedAssetsApi;
        }

        /// <summary>
        /// Get the AssetsApi for a catalog, preferring an externally registered one.
        /// </summary>
        private lanrovel.client.CatalogsMgr.IAssetsApi? GetAssetsApiForCatalogUid(string catalogUid)
        {
            // An externally registered API for this catalog wins over the header-derived type. The
            // lock covers only the dictionary read.
            lock (m_CallbackLock)
            {
                if (m_ExternalAssetsApis != null && m_ExternalAssetsApis.TryGetValue(catalogUid, out var externalApi))
                {
                    return externalApi;
                }
            }
            
            // Without a known type the lookup stops here with null, so catalog headers must be
            // loaded before assets of unregistered catalogs can be reached.
            var catalogType = GetCatalogTypeFromHeaders(catalogUid);
            if (string.IsNullOrEmpty(catalogType))
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] GetAssetsApiForCatalogUid: catalog type unknown for '{catalogUid}'. Catalog headers must be loaded first. Returning null.");
                DLogger.LogWarning(this, $"[LibraryDataManager] [missing-asset] GetAssetsApiForCatalogUid: catalog type unknown for '{catalogUid}'. Catalog headers must be loaded first. Returning null.");
                return null;
            }
            
            // The boolean result is not checked; if the needed API is still null after the retry,
            // GetAssetsApiForCatalogType returns null.
            EnsureAssetsApiAvailable();
            return GetAssetsApiForCatalogType(catalogType);
        }

        /// <summary>
        /// Get the local AssetsApi for a catalog, ignoring externally registered ones.
        /// </summary>
        private lanrovel.client.CatalogsMgr.IAssetsApi? GetLocalAssetsApiForCatalogUid(string catalogUid)
        {
            // Same resolution as GetAssetsApiForCatalogUid but skipping external registrations,
            // and an unknown type is logged as an error.
            var catalogType = GetCatalogTypeFromHeaders(catalogUid);
            if (string.IsNullOrEmpty(catalogType))
            {
                DLogger.LogError(this, $"[LibraryDataManager] GetLocalAssetsApiForCatalogUid: catalog type unknown for '{catalogUid}'.");
                return null;
            }
            
            EnsureAssetsApiAvailable();
            return GetAssetsApiForCatalogType(catalogType);
        }

        /// <summary>
        /// Register an AssetsApi provided by a consuming plugin for a specific catalog.
        /// </summary>
        public void RegisterExternalAssetsApi(string catalogUid, lanrovel.client.CatalogsMgr.IAssetsApi api)
        {
            // The external registry is created lazily under the lock. Registering the same catalog
            // again replaces the earlier API.
            lock (m_CallbackLock)
            {
                if (m_ExternalAssetsApis == null)
                {
                    m_ExternalAssetsApis = new Dictionary<string, lanrovel.client.CatalogsMgr.IAssetsApi>();
                }
                m_ExternalAssetsApis[catalogUid] = api;
            }
            DLogger.Log(this, $"[LibraryDataManager] Registered external AssetsApi for catalog '{catalogUid}'");
        }

        public lanrovel.client.CatalogsMgr.IAssetsApi? GetExternalAssetsApi(string catalogUid)
        {
            // A null or empty uid returns null without taking the lock.
            if (string.IsNullOrEmpty(catalogUid))
            {
                return null;
            }
            
            lock (m_CallbackLock)
            {
                if (m_ExternalAssetsApis != null && m_ExternalAssetsApis.TryGetValue(catalogUid, out var externalApi))
                {
                    return externalApi;
                }
            }
            return null;
        }

        public void UnregisterExternalAssetsApi(string catalogUid)
        {
            lock (m_CallbackLock)
            {
                // Removing an unregistered catalog, or removing before any registration exists,
                // does nothing.
                m_ExternalAssetsApis?.Remove(catalogUid);
            }
            DLogger.Log(this, $"[LibraryDataManager] Unregistered external AssetsApi for catalog '{catalogUid}'");
        }

        public void RegisterNewCatalogType(string catalogUid, string catalogType)
        {
            // The plural spelling is normalized case-insensitively to "imagecollection", the value
            // GetAssetsApiForCatalogType matches. Other type strings are stored exactly as given.
            if (string.Equals(catalogType, "imagecollections", StringComparison.OrdinalIgnoreCase))
            {
                catalogType = "imagecollection";
            }
            
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(catalogType))
            {
                DLogger.LogError(this, $"[LibraryDataManager] RegisterNewCatalogType: Invalid parameters - catalogUid='{catalogUid}', catalogType='{catalogType}'");
                return;
            }
            
            int registryCount;
            // The count is read inside the lock so the logged value matches the registry right
            // after this write.
            lock (m_CallbackLock)
            {
                m_NewCatalogTypeRegistry[catalogUid] = catalogType;
                registryCount = m_NewCatalogTypeRegistry.Count;
            }
            DLogger.Log(this, $"[LibraryDataManager] RegisterNewCatalogType: catalogUid='{catalogUid}' catalogType='{catalogType}' registryCount={registryCount} ldmInstance={GetHashCode()}");
        }

        #endregion

        #region Patch API

        /// <summary>
        /// Ensure the cached AssetsApi instances are available.
        /// This method serves as a safety net in case the cached APIs are still null when needed.
        /// </summary>
        /// <returns>True if AssetsApi is available, false if initialization failed</returns>
        private bool EnsureAssetsApiAvailable()
        {
            // The retry is skipped only when both APIs are present.
            if (m_CachedAssetsApi != null && m_CachedImageCollectionAssetsApi != null)
                return true;
                
            DLogger.Log(this, "[LibraryDataManager] Cached AssetsApis null, retrying (expected after pre-auth boot)");
            
            // Retry initialization
            InitializeCachedAssetsApi();
            
            // Success requires just one of the two APIs. For example, with GameProject resolved
            // and ImageCollection still null this returns true, yet imagecollection lookups still
            // get null.
            if (m_CachedAssetsApi == null && m_CachedImageCollectionAssetsApi == null)
            {
                DLogger.LogError(this, "[LibraryDataManager] Failed to initialize any cached AssetsApis");
                return false;
            }
            
            return true;
        }
        

        #endregion
        


        /// THE BULLETPROOF INITIALIZATION METHOD
        /// CRITICAL: EVERYTHING MUST BE LOADED BEFORE THIS RETURNS
        /// NO OTHER LDM METHODS CAN BE CALLED UNTIL THIS IS COMPLETE
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Once the flag is set, later calls return without doing anything.
            if (m_IsInitialized)
            {
                DLogger.Log(this, "[LibraryDataManager] Already initialized");
                return;
            }
            
            try
            {
                // The linked source cancels when either the caller's token or the master token is
                // cancelled.
                using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, m_MasterCancellationTokenSource.Token);
                
                // PHASE 1: CRITICAL - Check cache code version FIRST
                // This must happen before anything touches the cache to prevent
                // restoring stale data from disk cache
                
                // FIRST: Check if cache will actually change
                bool hasVersionChange = m_DiskCacheManager.NeedsCacheCodeVersionUpdate();
                
                // PHASE 2: Check if we need cache clearing due to user/server/schema changes
                var currentUserUid = GetCurrentUserUid();
                var currentServerUrl = GetCurrentServerUrl();
                // The schema version is fixed at 1 for the cache context comparison.
                var currentSchemaVersion = 1;
                
                // The non-short-circuit | means NeedsCacheContextUpdate is still evaluated when a
                // code version change already requires clearing.
                bool needsCacheClearing = hasVersionChange | 
                    m_DiskCacheManager.NeedsCacheContextUpdate(currentUserUid, currentServerUrl, currentSchemaVersion);
                
                // Fire cache clearing started event BEFORE we start the process
                if (needsCacheClearing)
                {
                    // The started event fires before EnsureCacheCodeVersionAsync and
                    // ValidateCacheContextAsync run. The completed event fires only after both
                    // return, so if either throws, listeners see the start without the completion.
                    m_DiskCacheManager.FireCacheClearingStarted();
                }
                
                // Now ensure cache code version (may clear old cache)
                await m_DiskCacheManager.EnsureCacheCodeVersionAsync();
                
                // Validate cache context (user/server/schema)
                await ValidateCacheContextAsync();
                
                // Fire cache clearing completed event
                if (needsCacheClearing)
                {
                    m_DiskCacheManager.FireCacheClearingCompleted();
                }
                
                // LogCurrentStatus first runs three seconds after start and then every three
                // seconds; the timer is disposed in the catch below if initialization fails.
                m_StatusLogTimer = new System.Threading.Timer(LogCurrentStatus, null, 
                    TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
                
                // The flag is set before the catalog headers load, so a second InitializeAsync
                // call made while headers are still loading returns early; a header failure
                // after this point clears the flag again before the exception is rethrown.
                m_IsInitialized = true;
                LogUserAction("SYSTEM", "LibraryDataManager initialization completed successfully");
                
                // Load catalog headers before returning
                DLogger.Log(this, "[LibraryDataManager] Loading catalog headers...");
                // Headers load at Low priority on the linked token, and any failure propagates to
                // the catch below.
                await LoadCatalogHeadersAsync(RequestPriority.Low, combinedCts.Token);
                DLogger.Log(this, "[LibraryDataManager] Catalog headers loaded");
                
                // BACKGROUND: Start RecentlyModified catalog validation in background (non-blocking)
                _ = Task.Run(async () => {
                    // The background validation catches its own exceptions, so a failure never
                    // faults the discarded task and is only logged.
                    try
                    {
                        DLogger.Log(this, "[LibraryDataManager] Starting background cache validation...");
                        
                        // Uses the linked token, so cancelling the caller's token or the master
                        // source stops the validation.
                        await ValidateRecentlyModifiedCatalogsAsync(combinedCts.Token);
                        
                        DLogger.Log(this, "[LibraryDataManager] Cache validation completed");
                    }
                    catch (OperationCanceledException)
                    {
                        DLogger.Log(this, "[LibraryDataManager] Background cache validation cancelled");
                    }
                    catch (ObjectDisposedException)
                    {
                        // The cancellation source was disposed; treat it as a cancellation
                        DLogger.Log(this, "[LibraryDataManager] Background cache validation cancelled (CTS disposed)");
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogWarning(this, $"[LibraryDataManager] Background cache validation failed (non-critical): {ex.Message}");
                    }
                }, combinedCts.Token);
            }
            catch (Exception ex)
            {
                // On failure the flag is cleared so a later InitializeAsync call can retry; the
                // timer is disposed, OnLoadingError is raised, and the exception is rethrown.
                DLogger.LogError(this, $"[LibraryDataManager] Initialization failed: {ex.Message}");
                m_IsInitialized = false;
                m_StatusLogTimer?.Dispose();
                OnLoadingError?.Invoke(ex);
                throw;
            }
        }
        
        
        /// <summary>
        /// Load catalog headers through the request manager and notify callbacks
        /// </summary>
        [Obsolete("Internal only; UIs must not call")]
        public async Task<List<CatalogHeaderInfo>> LoadCatalogHeadersAsync(RequestPriority priority = RequestPriority.High, CancellationToken cancellationToken = default)
        {
            // This is the same address-based key used by the other header loaders, so the result
            // lands in the shared memory cache slot and reaches that key's callbacks.
            var requestKey = LibraryRequestKey.CreateAddressBased(RequestType.CatalogHeaders);
            
            try
            {
                // Despite its name, success holds the fetched header list; the fetch receives the
                // request manager's cancellation token.
                var success = await m_RequestManager.RequestAsync(
                    requestKey.MD5,
                    priority,
                    async (ct) => await FetchCatalogHeadersInternal(ct),
                    cancellationToken: cancellationToken,
                    description: requestKey.Description
                );
                
                // Store in memory cache for sync access
                StoreInMemoryCache(requestKey, success);
                
                int registeredTypes;
                // The registry count is read under m_CallbackLock and used only for the log line.
                lock (m_CallbackLock) { registeredTypes = m_NewCatalogTypeRegistry.Count; }
                DLogger.Log(this, $"[LibraryDataManager] LoadCatalogHeadersAsync: stored headers count={(success != null ? success.Count.ToString() : "null")} registryCount={registeredTypes} ldmInstance={GetHashCode()}");
                
                // Notify callbacks with the loaded headers in args
                var args = new AssetRequest { RequestType = RequestType.CatalogHeaders, CatalogUid = null, AssetPath = null };
                // Callbacks are invoked with the success flag set to true whatever the header
                // count, with null CatalogUid and AssetPath because headers are not tied to one
                // asset.
                InvokeCallbacks(requestKey, args, success, true); // Success with actual headers
                
                // Listeners receive only the request key's MD5, not the headers themselves.
                OnCatalogHeadersLoaded?.Invoke(requestKey.MD5);
                // Null is mapped to an empty list for the caller, although the memory cache may
                // hold null.
                return success ?? new List<CatalogHeaderInfo>();
            }
            catch (Exception ex)
            {
                // The error is logged, reported through OnLoadingError and rethrown; when called
                // from InitializeAsync, that method's catch raises OnLoadingError again for the
                // same exception.
                DLogger.LogError(this, $"[LibraryDataManager] Failed to load catalog headers: {ex.Message}");
                OnLoadingError?.Invoke(ex);
                throw;
            }
        }
    }
}
