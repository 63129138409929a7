using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.client.CatalogsMgr;
using DORROVAN.Shared.Data.Cache;

namespace DORROVAN.Shared.Data
{
    public interface ILibraryDataManager : IDisposable
    {
        event Action<string> OnCatalogHeadersLoaded;
        event Action<string, string, long> OnCacheHit;
        event Action<string, string> OnCacheMiss;
        event Action<string, List<object>> OnFolderContentsLoaded;
        event Action<string, object> OnItemDetailsLoaded;
        event Action<Exception> OnLoadingError;
        event Action<string, ProjectManifestData> OnProjectManifestsLoaded;
        event Action<string, List<VisualAssetInfo>> OnVisualAssetsIdentified;

        /// <summary>
        /// The manager is usable only after this completes.
        /// </summary>
        Task InitializeAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <summary>Issues a binding and returns (delivered, watchKey).
        /// - If the cache can satisfy this synchronously, `callback` IS invoked inline and
        ///   the method returns (true, watchKey) with caller-provided key.
        /// - Otherwise we allocate a fresh `long handle` for the binding, return
        ///   (false, handle), and deliver to the caller via the returned `handle` —
        ///   the caller is expected to correlate its internal state keyed by `handle`
        ///   to `Task<byte[]>` (or whichever shape) using a piggybacked pending-entry or a
        ///   TaskCompletionSource map; this method does NOT internally await content delivery.
        /// - `null` callback with a cold-cache miss returns (false, 0) without allocating
        ///   a request: no handle, no cache delivery, nothing to cancel.</summary>
        (bool delivered, long handle) RequestAsset(
            string requestId,
            DORROVAN.Shared.Data.Cache.RequestType requestType,
            string catalogUid = null,
            string assetPath = null,
            AssetRequestCallback callback = null,
            RequestPriority priority = RequestPriority.Medium,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0);

        /// <summary>
        /// Single generic surface — see <see cref="RequestAsset"/> for the contract refresh
        /// semantics. This guarantees byte[] delivery regardless of RequestType.
        /// </summary>
        (bool delivered, long handle) RequestBytes(
            string requestId,
            string catalogUid,
            string path,
            BytesRequestCallback callback,
            RequestPriority priority = RequestPriority.Medium,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0);

        // Convenience: fire-and-wait wrapper around RequestBytes that returns the resulting bytes.
        // NOT part of the core blocking API — internally calls RequestBytes and awaits the
        // registered TaskCompletionSource. Exported independently for callers that want the
        // await-convenient shape.
        Task<byte[]> RequestBytesAndWaitAsync(
            string catalogUid,
            string path,
            RequestPriority priority = RequestPriority.Medium,
            System.Threading.CancellationToken cancellationToken = default,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0);

        /// <summary>Two-state existence check. Resolves to:
        ///   true  — server confirmed the asset is present
        ///   false — server confirmed the asset is absent
        ///   null  — server was unreachable / request timed out / dedup no-op /
        ///           any other transport condition where existence CANNOT be determined.
        /// Callers MUST consult the nullable bool explicitly. `(bool?)false` is the
        /// idiomatic spelling for "asset confirmed absent".</summary>
        Task<bool?> AssetExistsAsync(string catalogUid, string path);
        /// <summary>
        /// Cancels the delivery tied to a handle returned by RequestAsset, RequestBytes or
        /// WatchBytes. A handle of 0 stands for "no request".
        /// </summary>
        void CancelRequest(long handle);

        // Export binary-safe serialization for folder manifests. Iso and Shared-only
        // callers (e.g. cursorless appliers that only see `byte[]` from `get-folder-
        // manifest-response`) use these to convert between `byte[]` and
        // `LibraryFolderManifest` while still routing through the canonical
        // `LibraryFolderManifestQueryRpc.SerializeManifest(...)` path owned by the DLL.
        byte[] SerializeFolderManifest(LibraryFolderManifest manifest, bool prettyPrint = true);
        LibraryFolderManifest DeserializeFolderManifest(byte[] bytes);
        LibraryFolderManifest DeserializeFolderManifest(string json);

        // Save folder manifest to the active project via AssetsApi.SetAssetAsync
        // with the standard "_siteManifest.json" system-asset filename.
        Task<bool> SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest manifest, string catalogType = null);

        // Request the folder manifest for the active project and AWAIT the canonical parsed
        // `LibraryFolderManifest` via TaskCompletionSource internally.
        Task<LibraryFolderManifest> RequestFolderManifestAndWaitAsync(
            string catalogUid,
            RequestPriority priority = RequestPriority.Medium,
            System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// With createIfNew false, an asset that does not exist yet is not created. The catalog
        /// type hint saves a lookup when the caller already knows the type.
        /// </summary>
        Task<bool> UpdateBytes(string catalogUid, string assetPath, byte[] bytes, bool createIfNew = false, string catalogTypeHint = null);
        Task<bool> CreateBytes(string catalogUid, string assetPath, byte[] theBytes);

        // Consolidated Bytes operations (edits go through UpdateBytes(createIfNew: true))
        Task<bool> SaveBytesAsync(string catalogUid, string assetPath, byte[] bytes);
        Task<bool> SaveBytesAsync(string catalogUid, string catalogType, string assetPath, byte[] bytes);
        Task<bool> AutoSaveBytesAsync(string catalogUid, string catalogType, string assetPath, byte[] bytes);
        Task<bool> DeleteAssetAsync(string catalogUid, string catalogType, string assetPath);
        /// <summary>
        /// Updates the memory cache only. Nothing is written to the server or to disk.
        /// </summary>
        void UpdateMemoryCacheImmediate(string catalogUid, string assetPath, byte[] bytes);

        // Catalog discovery (always worth recording - these identify available catalogs)
        Task<List<CatalogHeaderInfo>> LoadCatalogHeadersAsync(RequestPriority priority = RequestPriority.High, System.Threading.CancellationToken cancellationToken = default);

        // Optional convenience accessor for already-applied header cache. Null if no
        // header-info event has fired yet.
        public List<CatalogHeaderInfo> GetCachedCatalogHeaders() => null;

        // Project manifest operations
        Task<ProjectManifestData> GetCachedProjectManifestAsync(string catalogUid);
        Task EnsureManifestLoadedAsync(string catalogUid, string catalogType);
        Task RequestProjectManifestsAsync(string catalogUid, string catalogType);
        Task StreamCatalogHeadersAsync(int batchSize = 16);

        // True if the local on-disk library has a non-empty folder manifest cached for `catalogUid`.
        // Used by GUI to decide whether to render the folder tree immediately on cold start
        // (without waiting for the DLL streams to drain). Default null = no cache hook installed.
        public LibraryFolderManifest GetCachedFolderManifest(string catalogUid) => null;

        // Project service integration queries
        Task<CatalogManifest> GetAssetsManifestAsync(string catalogUid, string catalogType);
        string TryGetCatalogTypeFromHeaders(string catalogUid);
        void RegisterNewCatalogType(string catalogUid, string catalogType);
        /// <summary>
        /// Same rule as ProjectManifestData.GetAssetVersion: 0 means the version is unknown.
        /// </summary>
        int GetAssetVersion(string catalogUid, string assetPath);
        /// <summary>
        /// Returns the first cached path that starts with the prefix. Which path counts as first
        /// depends on the implementation.
        /// </summary>
        string FindAssetPathStartingWith(string catalogUid, string pathPrefix);

        // Content-change stamp for diskCache admission (diskCacheFreeSpacePolicy.md).
        // A viewer-block write changes an asset's bytes without changing its version, so
        // version alone cannot recognize a stale cached preview; this returns the manifest's
        // LastModified deliberately WITHOUT version-gating it (see LibraryDataManager).
        // 0 = not known. Cache-only — never touches the network.
        long GetAssetLastModified(string catalogUid, string assetPath);

        // Rename operations (audited when AuditTrailRenames=true)
        Task<bool> RenameCatalogEntryAsync(string catalogUid, string catalogType, string newName, string requestId = null, System.Threading.CancellationToken cancellationToken = default);
        Task<bool> RenameFolderAsync(string catalogUid, string catalogType, string folderId, string newName, string requestId = null, System.Threading.CancellationToken cancellationToken = default);
 
        // Move operations (audited when AuditTrailMoves=true)
        Task<bool> MoveAssetToFolderAsync(string catalogUid, string catalogType, string assetId, string targetFolderId, string requestId = null, System.Threading.CancellationToken cancellationToken = default);
        Task<bool> MoveFolderAsync(string catalogUid, string catalogType, string folderId, string targetParentFolderId, string requestId = null, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// The folder id comes before the catalog UID here, unlike most members of this interface.
        /// </summary>
        Task<string> GetCatalogTypeForFolderAsync(string folderId, string catalogUid);
 
        // Utility operations
        Task<bool> HasWriteAccessInCatalog(string catalogUid);
        /// <summary>
        /// Intended to pair with UpdateVisibleAssets so that visible assets load first.
        /// </summary>
        Task LoadVisualAssetsProgressivelyAsync(List<VisualAssetInfo> visualAssets, string catalogUid);
        void UpdateVisibleAssets(List<string> visibleAssetPaths);

        // Project service integration
        // Server query locators for centralized GUI request handling (eliminates _data_api.gameProjectServer.X() calls from GUI)
        Task<GameProject> GetGameProjectByUidAsync(string projectUid);

        // Server-query locators that own the CatalogsApi.{X}Server lifecycle, circuit-breaker
        // accounting, and concurrency, so GUI modules never reach into DataApi.Mgr.*.Server.
        Task<List<GameProject>> SearchGameProjectsAsync(GameProjectSearchCriteria criteria);
        Task<List<ImageCollection>> SearchImageCollectionsAsync(ImageCollectionSearchCriteria criteria);
        Task<List<GameEngine>> SearchGameEnginesAsync(GameEngineSearchCriteria criteria);

        // Upload a file as a new asset to the specified catalog by its catalog UID. Owns
        // file read, name dedup, CatalogsApi.SetAssetAsync, cache invalidation, and
        // manifest rebuild; any synchronous per-row work the caller needs (history/undo
        // capture) must use the returned path, which is what the upload was written under.
        Task<string> UploadAssetAsync(string catalogUid, string catalogType, byte[] fileBytes, string fileName, string assetType, IEnumerable<string> existingAssetNames = null, string requestId = null, System.Threading.CancellationToken cancellationToken = default);

        // Acquire a time-limited access grant for another user's project or RuleEngine.
        // accessLevel: "Read" or "Write". durationSecs: grant lifetime in seconds.
        // Returns null if the grant request fails.
        Task<CatalogAccessGrant> AcquireProjectGrantAsync(string projectUid, string accessLevel, int durationSecs);

        // Ingest a serialized set of CatalogAccessGrants (as returned in PersistentEventHistoryOutcome
        // and stored as GlobalState.CatalogGrants) into the CatalogsApi grant cache, so that
        // subsequent CheckAccessAllowedNow / HasWriteAccessInCatalog calls see them.
        void ApplyGrants(string serializedGrants);

        // Project service integration
        // Owns the ServerChangeProjectPublicPrivate lifecycle (pending gate, abort-on-cancel,
        // timing, and see-yourself seeding) so view-layer callers never reach into CatalogsApi.GameProjectServer.
        Task<bool> SetProjectPublicAsync(string projectUid);
        Task<bool> SetProjectPrivateAsync(string projectUid);
        Task<bool> SetRuleEnginePublicAsync(string ruleEngineUid);
        Task<bool> SetRuleEnginePrivateAsync(string ruleEngineUid);

        // Allow catalogs to override the default server write concurrency.
        // Truckload imports against remote sites can safely drive higher concurrency
        // because the vertical perpetual-stream already bounds per-site load — without an
        // override here, importing 200+ assets against a remote site saturates the
        // CatalogsApi._concurrency throttle queue and the import's awaits stall.
        void SetSaveConcurrency(string catalogUid, int maxConcurrency);
        /// <summary>
        /// Restores the default write concurrency for the catalog.
        /// </summary>
        void ResetSaveConcurrency(string catalogUid);

        // Called by the application after a project switch has been committed and the
        // REST recorder's session filename is final. Implementations bind any
        // project-scoped subsystems (DORROVANAppLogger session file, etc.) that must not
        // be bound while the active catalog UID is stale — otherwise disk-cache manager
        // startup emits its "Folder:" configuration messages into the wrong session file.
        // Idempotent: a no-op when newCatalogUid matches the catalog UID already bound.
        void OnProjectSwitched(string newCatalogUid);

        // Called by the login envelope handlers (host and guest) after Host has confirmed
        // the new login. Tells the URM, DiskCacheManager, and DORROVANSiteManifestCarrier to
        // rebind per-user / per-server keyed state, and clears every memory-cache and
        // subscription holder so no bytes from the prior user leak into the new session.
        // No-op if `userUid` and `serverUrl` match the values already bound for the current
        // login. Disk content for the prior user remains on disk; only the active binding
        // and process-wide holders are torn down. Safe to call more than once on the same
        // login (subsequent calls are cheap no-ops).
        Task OnLoginContextChanged(string userUid, string serverUrl);

        // Clears all URM/FolderManifest/DecompressionCache memory holders unconditionally.
        // Called by the logout paths in the app and carrier code. Disk content
        // for the prior user is left in place; only the in-flight RAM holders are wiped.
        void ClearAllUserData();

        // Replays natural requests for every subscription whose target is currently in
        // memory cache AND owned by the active project. Invokes each subscription's
        // AssetRequestCallback AFTER FreshRequestRegistry.MarkFresh() so the callback's
        // internal cache lookup serves from cache (bytes live) with zero disk I/O and
        // zero network.
        //
        // Why: Style B subscribers cache their own deserialized state and only act on
        // BytesDelivered callbacks — the cache-served re-delivery from RequestAsset is
        // NOT enough to refresh already-deserialized state. Style A subscribers with
        // callback-based updates have the same issue. Calling this once at end-of-warmup
        // catches up subscribers that were present before warmup pushed content into
        // the memory cache.
        void TriggerFreshRequestsForActiveSubscriptions(
            DORROVAN.Shared.Data.Cache.RequestType requestType,
            string catalogUid = "",
            string assetPath = "");

        // Applies a freshly-arrived folder manifest to the active project (memory + disk + register).
        // Plain synchronous DLL method; no encoding rehoming needed.
        void ApplyUpdatedFolderManifest(string catalogUid, LibraryFolderManifest manifest);

        // Invalidate cached asset manifests so the next LoadAssetManifestAsync hits the
        // server. Called after triggering user-triggered setAsset updates that mutate
        // the manifest server-side.
        Task InvalidateAssetManifestCache(string catalogUid);

        // Register the external AssetsApi for a catalog read from disk.
        // Replaces the DLL-owned CatalogsApi.AssetsApi for that catalogUid with the caller's
        // offline-hydrated client. The caller must have already seeded local.zip and
        // local.manifest.json before calling this.
        void RegisterExternalAssetsApi(string catalogUid, lanrovel.client.CatalogsMgr.IAssetsApi api);

        // Reverts to the DLL-owned AssetsApi for the given catalog (normal online mode).
        void UnregisterExternalAssetsApi(string catalogUid);

        // Returns the registered external AssetsApi for the given catalog, or null if none.
        lanrovel.client.CatalogsMgr.IAssetsApi GetExternalAssetsApi(string catalogUid);

        /// <summary>
        /// Diagnostics only. Nothing here changes state.
        /// </summary>
        LibraryDataManagerStats GetStats();
        Dictionary<string, ProjectManifestData> GetLoadedManifests();
        int GetSubscriptionCount();
        string GetDetailedRequestStatus();

        // Watches for a materialized byte[] at the binding's (cat, path) — fires on EVERY
        // arrival (initial, push-triggered re-fetch, dedup-replay, post-edit refetch).
        // Distinct from RequestBytes which fires once and may no-op silently when a
        // warm cache short-circuits the binding creation. Always returns a usable handle
        // for CancelRequest. See `requestBytes()` rationale.
        public long WatchBytes(string requestId, string catalogUid, string path, BytesRequestCallback callback,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) { return 0; }
    }

}
