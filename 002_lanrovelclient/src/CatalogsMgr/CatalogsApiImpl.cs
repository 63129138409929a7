using lanrovel.client.CatalogsMgr.Storage;
using lanrovel.client.Common.Network;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.CatalogsMgr
{
    internal class CatalogsApiImpl<T> : IAssetsApi, ICatalogApi<T>, IDisposable
        where T : class, ICatalogEntry
    {
        private readonly ILogger _logger;
        private readonly IRestApiClient _rest;
        private readonly Network.ILogin _login;
        private readonly IGrantsAndTokens _grantsAndTokensMgr;
        private readonly IAssetStore _assetStore;
        private readonly string _catalogType;
        private readonly bool _forceTestEntries;
        private bool _disposed;

        public CatalogsApiImpl(ILogger logger, IRestApiClient rest, Network.ILogin login,
            IGrantsAndTokens grantsAndTokensMgr, IAssetStore assetStore, string catalogType, bool forceTestEntries)
        {
            _logger = logger;
            _rest = rest;
            _login = login;
            _grantsAndTokensMgr = grantsAndTokensMgr;
            _assetStore = assetStore;
            _catalogType = catalogType;
            _forceTestEntries = forceTestEntries;
        }

        /// <summary>
        /// get the Generic AssetsApi implementation (only one implementation)
        /// since AssetsApi doesn't know about the generic type T
        /// it takes also a catalog UID as a parameter to determine which catalog to work with
        /// </summary>
        /// <returns>IAssetsApi</returns>
        public IAssetsApi GetAssetsApi()
        {
            return this;
        }

        /// <summary>
        /// Create a new catalog entry from results of a builder
        /// </summary>
        /// <param name="UidPrefix">UidPrefix</param>
        /// <param name="builder">ICatalogEntryBuilder</param>
        /// <returns>The catalog Entry or null if not found</returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// </exception>
        public async Task<T> Create(string UidPrefix, ICatalogEntryBuilder<T> builder)
        {
            try
            {
                // build the  entry from the builder
                var catalogEntry = builder.Build();
                // With forced test entries, every entry created through this instance is flagged
                // as a test entry, whatever the builder set.
                if (_forceTestEntries)
                {
                    catalogEntry.TestEntry = true;
                }
                // call POST /catalog/v1/{catalogType}/new
                var createRequest = new CatalogCreateRequest<T>
                {
                    UidPrefix = UidPrefix,
                    PresetUid = string.IsNullOrEmpty(catalogEntry.Uid) ? null : catalogEntry.Uid,
                    Entry = catalogEntry
                };
                string uri = $"/catalog/v1/{_catalogType}/new";
                var response = await _rest.Post<T>(uri, SnakeSerializer.Serialize(createRequest), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to create catalog entry";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Created {CatalogType} entry with UID {Uid}", _catalogType, response.Data.Uid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error creating {CatalogType} entry: {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        public async Task<T> CreateClone(T entry, string? newOwnerUid = null, string? newOwnerUsername = null)
        {
            try
            {
                var createCloneRequest = new CatalogCloneRequest<T>
                {
                    Entry = entry,
                    NewOwnerUid = newOwnerUid ?? "",
                    NewOwnerUsername = newOwnerUsername ?? ""
                };
                string uri = $"/catalog/v1/{_catalogType}/clone";
                var response = await _rest.Post<T>(uri, SnakeSerializer.Serialize(createCloneRequest), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to create catalog entry clone";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Created {CatalogType} entry clone with UID {Uid}", _catalogType, response.Data.Uid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error creating {CatalogType} entry clone: {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        public async Task TransferOwnership(string catalogUid, string newUserUid, string newUserUsername = "")
        {
            try
            {
                var ownershipTransfer = new CatalogTransferOwnershipRequest
                {
                    NewOwnerUid = newUserUid,
                    NewOwnerUsername = newUserUsername
                };
                string uri = $"/catalog/v1/{_catalogType}/transfer/{catalogUid}";
                var response = await _rest.Post<T>(uri, SnakeSerializer.Serialize(ownershipTransfer), _login.AccessToken());
                // Unlike the other calls, a successful transfer does not require response data.
                if (response is null || !response.Success)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to transfer catalog entry ownership";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Transferred ownership of {CatalogType} entry with UID {Uid} to {NewUserUid}", _catalogType, catalogUid, newUserUid);
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error transferring ownership of {CatalogType} entry {CatalogUid} : {Message}", _catalogType, catalogUid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Update an existing catalog entry from results of a builder
        /// </summary>
        /// <param name="builder">ICatalogEntryBuilder</param>
        /// <returns>The catalog Entry or null if not found</returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task<T> Update(ICatalogEntryBuilder<T> builder)
        {
            // The entry is declared outside the try so that the catch can log its Uid. If Build
            // itself throws, it is still null, and null is what gets logged.
            ICatalogEntry? catalogEntry = null;
            try
            {
                // build the  entry from the builder
                catalogEntry = builder.Build();
                
                // call PUT /catalog/v1/{catalogType}/uid/{uid}
                string uri = $"/catalog/v1/{_catalogType}/uid/{catalogEntry.Uid}";
                var response = await _rest.Put<T>(uri, lanrovel.shared.ClientServer.SnakeSerializer.Serialize(catalogEntry), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to update catalog entry";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Updated {CatalogType} entry with UID {Uid}", _catalogType, response.Data.Uid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error updating {CatalogType} entry {EntryUid} : {Message}", _catalogType, catalogEntry?.Uid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Set Stashed state
        /// </summary>
        /// <param name="catalogUid">The catalog entry uid</param>
        /// <param name="stashed">The stash state</param>
        /// <returns>The updated entry catalog</returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task<T> SetStashed(string catalogUid, bool stashed)
        {
            try
            {
                string uri = $"/catalog/v1/{_catalogType}/stash/{catalogUid}";
                var stashRequest = new SetStashRequest { Stashed = stashed };
                var response = await _rest.Put<T>(uri, lanrovel.shared.ClientServer.SnakeSerializer.Serialize(stashRequest), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to Stash/Unstash catalog entry";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Set Stashed state {Stashed} for {CatalogType} entry with UID {Uid}", stashed, _catalogType, response.Data.Uid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error Stahsing/Unstashing {CatalogType} entry {CatalogUid} : {Message}", _catalogType, catalogUid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Set Access Control State
        /// </summary>
        /// <param name="catalogUid">The catalog entry uid</param>
        /// <param name="spec">The spec state</param>
        /// <returns>The updated entry catalog</returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task<T> SetAccessControl(string catalogUid, OneAccessControlSpec spec)
        {
            try
            {
                string uri = $"/catalog/v1/{_catalogType}/access/{catalogUid}";
                var response = await _rest.Put<T>(uri, lanrovel.shared.ClientServer.SnakeSerializer.Serialize(spec), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to set access control";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Set access control for {CatalogType} entry with UID {Uid}", _catalogType, response.Data.Uid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error setting access control for {CatalogType} entry {SpecUid} : {Message}", _catalogType, spec.Uid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }


        /// <summary>
        /// Delete a catalog entry
        /// </summary>
        /// <param name="catalogUid">The catalog entry uid</param>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task Delete(string catalogUid)
        {
            try
            {
                // call DELETE /catalog/v1/{catalogType}/uid/{uid}
                // this will delete the catalog entry
                string uri = $"/catalog/v1/{_catalogType}/uid/{catalogUid}";
                var response = await _rest.Delete<object>(uri, _login.AccessToken());
                if (response is null || !response.Success)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to delete catalog entry";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Deleted {CatalogType} entry with UID {CatalogUid}", _catalogType, catalogUid);
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error deleting {CatalogType} entry {CatalogUid} : {Message}", _catalogType, catalogUid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Get a catalog entry by UID
        /// </summary>
        /// <param name="catalogUid">The catalog entry uid</param>
        /// <returns>The catalog entry or null if not found</returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task<T> GetByUid(string catalogUid, string? snapshotName = null)
        {
            try
            {
                var queryParams = "";
                // Check optional catalog grant
                var grant = _grantsAndTokensMgr.GetGrantToken(_catalogType, catalogUid, "ro");
                if (grant != null)
                {
                    queryParams += $"?grant={grant.GrantToken}";
                }
                // add query parameters if present
                if (snapshotName != null)
                {
                    // The separator depends on whether a grant was already added. With both
                    // present the query reads "?grant=g&snapshot=s"; with only a snapshot it reads
                    // "?snapshot=s".
                    queryParams += queryParams.Length > 0 ? "&" : "?";
                    queryParams += $"snapshot={Uri.EscapeDataString(snapshotName)}";
                }
                // call GET /catalog/v1/{catalogType}/uid/{uid}
                string uri = $"/catalog/v1/{_catalogType}/uid/{catalogUid}{queryParams}";
                var response = await _rest.Get<T>(uri, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to retrieve catalog entry";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Retrieved {CatalogType} entry with UID {Uid}", _catalogType, response.Data.Uid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error retrieving {CatalogType} entry {CatalogUid} : {Message}", _catalogType, catalogUid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Get all catalog entries (production only).
        /// Calls GET /catalog/v1/{catalogType}
        /// </summary>
        /// <param name="pageSize">Page size (default 20, max 100)</param>
        /// <param name="cursor">Optional: uid to continue after</param>
        /// <returns>Cursor-paged list of catalog entries</returns>
        /// <exception cref="ApiException">400 for bad request, 401 unauthorized, 403 forbidden</exception>
        public async Task<CursorPagedList<T>> GetAll(int pageSize = 20, string? cursor = null)
        {
            return await GetAllInternal(testMode: false, pageSize, cursor);
        }

        /// <summary>
        /// Get all test catalog entries.
        /// Calls GET /catalog/v1/{catalogType}/test
        /// </summary>
        /// <param name="pageSize">Page size (default 20, max 100)</param>
        /// <param name="cursor">Optional: uid to continue after</param>
        /// <returns>Cursor-paged list of test catalog entries</returns>
        public async Task<CursorPagedList<T>> GetAllTest(int pageSize = 20, string? cursor = null)
        {
            return await GetAllInternal(testMode: true, pageSize, cursor);
        }

        private async Task<CursorPagedList<T>> GetAllInternal(bool testMode, int pageSize = 20, string? cursor = null)
        {
            try
            {
                string queryParams = $"?pageSize={pageSize}";
                if (!string.IsNullOrEmpty(cursor))
                {
                    queryParams += $"&cursor={Uri.EscapeDataString(cursor)}";
                }
                // call GET /catalog/v1/{catalogType}[/test][?pageSize=...&cursor=...]
                string uri = testMode
                        ? $"/catalog/v1/{_catalogType}/test{queryParams}"
                        : $"/catalog/v1/{_catalogType}{queryParams}";
                var response = await _rest.Get<CursorPagedList<T>>(uri, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to list catalog entries";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Listed {CatalogType} entries", _catalogType);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error listing {CatalogType} entries : {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        public async Task<CursorPagedList<T>> Search(CatalogSearchCriteria searchCriteria)
        {
            try
            {
                // allow arcade to auto add the filterTest = "both" in search criteria if user has ctg-test role or force the test filter
                if (searchCriteria.FilterTest == null)
                {
                    if (_forceTestEntries || _login.HasRole("test") || _login.HasRole("ctg-test"))
                    {
                        searchCriteria.FilterTest = "both";
                    }
                }
                // call POST /catalog/v1/{catalogType}/search
                string uri = $"/catalog/v1/{_catalogType}/search";
                string payload = lanrovel.shared.ClientServer.SnakeSerializer.Serialize(searchCriteria);
                var response = await _rest.Post<CursorPagedList<T>>(uri, payload, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to search catalog entries";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Searched {CatalogType} entries. Next Cursor {NextCursor}", _catalogType, response.Data.NextCursor);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error searching {CatalogType} entries : {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }


        public async Task<PagedList<CatalogSnapshotInfo>> ListSnapshots(string catalogUid, PaginationParams paginationParams)
        {
            try
            {
                // A null paginationParams sends no paging parameters, so the server defaults
                // apply.
                string queryParams = paginationParams != null ?
                    $"?page={paginationParams.Page}&page_size={paginationParams.PageSize}" : "";
                // call GET /catalog/v1/{catalogType}/snapshots/{catalogUid}[?page=1&page_size=25]
                string uri = $"/catalog/v1/{_catalogType}/snapshots/{catalogUid}{queryParams}";
                var response = await _rest.Get<PagedList<CatalogSnapshotInfo>>(uri, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to list catalog entries";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Listed {CatalogType} snapshots for {CatalogUid}. Page {CurrentPage} of {TotalPages}",
                    _catalogType, catalogUid, response.Data.CurrentPage, response.Data.TotalPages);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error listing {CatalogType} entries : {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Create a snapshot
        /// </summary>
        /// <param name="catalogUid">The catalog uid</param>
        /// <param name="snapshotRequest">The snapshot request</param>
        /// <returns>The snapshot info</returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task<CatalogSnapshotInfo> CreateSnapshot(string catalogUid, CatalogSnapshotRequest snapshotRequest)
        {
            try
            {
                // call POST /catalog/v1/{catalogType}/snapshots/{catalogUid}
                string uri = $"/catalog/v1/{_catalogType}/snapshots/{catalogUid}";
                var response = await _rest.Post<CatalogSnapshotInfo>(uri, SnakeSerializer.Serialize(snapshotRequest), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to create Catalog Snapshot";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Created {CatalogType} snapshot {SnapshotName} for {CatalogUid}",
                    _catalogType, response.Data.SnapshotName, catalogUid);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error creating {CatalogType} snapshot : {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }
        /// <summary>
        /// Delete a snapshot
        /// </summary>
        /// <param name="catalogUid">The catalog Uid</param>
        /// <param name="snapshotName">the snapshot name</param>
        /// <returns></returns>
        /// <exception cref="ApiException">
        /// 400 for bad request
        /// 401 for unauthorized
        /// 403 for accessDenied
        /// 404 for not found
        /// </exception>
        public async Task DeleteSnapshot(string catalogUid, string snapshotName)
        {
            try
            {
                // call DELETE /catalog/v1/{catalogType}/snapshots/{catalogUid}[?snapshot=name]
                string queryParams = $"?snapshot={Uri.EscapeDataString(snapshotName)}";
                string uri = $"/catalog/v1/{_catalogType}/snapshots/{catalogUid}{queryParams}";
                var response = await _rest.Delete<object>(uri, _login.AccessToken());
                if (response is null || !response.Success)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to delete Snapshot";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Deleted {CatalogType} snapshot {SnapshotName} of {CatalogUid}",
                    _catalogType, snapshotName, catalogUid);
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error deleting {CatalogType} Snapshot {SnapshotName} of {CatalogUid} : {Message}",
                    _catalogType, snapshotName, catalogUid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }


        // IAssetsApi implementation

        public async Task<CatalogManifest> GetAssetsCollection(string catalogUid)
        {
            return await GetAssetsCollectionImpl(catalogUid, null, null);
        }

        public async Task<CatalogManifest> GetAssetsCollectionAtVersion(string catalogUid, int atVersion)
        {
            return await GetAssetsCollectionImpl(catalogUid, atVersion, null);
        }

        public async Task<CatalogManifest> GetAssetsCollectionSnapshot(string catalogUid, string snapshotName)
        {
            return await GetAssetsCollectionImpl(catalogUid, null, snapshotName);
        }

        private async Task<CatalogManifest> GetAssetsCollectionImpl(string catalogUid, int? atVersion = null, string? snapshotName = null)
        {
            try
            {
                // The version opens the query when present, then the snapshot, then the grant,
                // each using "?" or "&" depending on what came before. For example, version 3 with
                // grant g gives "?version=3&grant=g".
                var queryParams = atVersion.HasValue ? $"?version={atVersion}" : "";

                if (snapshotName != null)
                {
                    queryParams += queryParams.Length > 0 ? "&" : "?";
                    queryParams += $"snapshot={Uri.EscapeDataString(snapshotName)}";
                }
                // Add Grant
                var grant = _grantsAndTokensMgr.GetGrantToken(_catalogType, catalogUid, "ro");
                if (grant != null)
                {
                    queryParams += queryParams.Length > 0 ? "&" : "?";
                    queryParams += $"grant={grant.GrantToken}";
                }
                // call GET /manifest/v1/{catalogType}/{catalogUid}/collection[?version={version}][?snapshot={snapshotName}][?grant={string}]
                string uri = $"/manifest/v1/{_catalogType}/{catalogUid}/collection{queryParams}";
                var response = await _rest.Get<CatalogManifest>(uri, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to list catalog entries";
                    throw new ApiException(errorCode, errorMessage);
                }
                var assetCollection = response.Data;
                _logger.LogInformation("Retrieved {CatalogType} assets collection for {CatalogUid}", _catalogType, catalogUid);
                return assetCollection;
            }
            catch (ApiException e)
            {
                _logger.LogWarning("Error listing {CatalogType} entries : {Message}", _catalogType, e.Message);
                throw;
            }
        }

        /// <summary>
        /// The three steps must run in this order. Allocate reserves a version and returns its
        /// StorePath, the bytes are written there, and "save" then commits that same version. If
        /// the put throws, the save is never posted and the allocated version stays uncommitted.
        /// </summary>
        public async Task<AssetInfo> SaveFileAssetAsync(string catalogUid, string assetPath, FileInfo file)
        {
            // Allocate an asset version
            var assetInfo = await PostAssetStatus(catalogUid, assetPath, "allocate");

            // Save the asset in storage
            var assetToken = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "rw");
            // The token is fetched just before each put rather than cached here, so each save asks
            // the token manager for a current "rw" token.
            await _assetStore.PutAsync(file, assetInfo.StorePath, assetToken);

            // Mark the asset as saved
            return await PostAssetStatus(catalogUid, assetPath, "save", assetInfo.Version);
        }

        public async Task<AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, FileInfo file)
        {
            // Actual implementation
            return await SaveFileAssetAsync(catalogUid, assetPath, file);
        }


        /// <summary>
        /// Save Asset from binary (byte[])
        /// </summary>
        /// <param name="catalogUid">the Catalog UID to save the asset from</param>
        /// <param name="assetPath">the Asset path (relative path in Catalog) to save the Asset</param>
        /// <param name="fileData">the file as a byte array</param>
        /// <returns>the AssetInfo as an updated Catalog Manifest (OwnAsset part)</returns>
        public async Task<AssetInfo> SaveBinaryAssetAsync(string catalogUid, string assetPath, byte[] fileData)
        {
            // The first 8 characters of a GUID make a short id that ties together every log line
            // of one save, e.g. "3f2a9c1e".
            var traceId = Guid.NewGuid().ToString().Substring(0, 8);
            _logger.LogInformation("[SAVE_TRACE {TraceId}] SaveBinaryAssetAsync START: {CatalogUid}/{AssetPath} ({ByteCount} bytes)",
                traceId, catalogUid, assetPath, fileData.Length);

            // Allocate an asset version
            _logger.LogDebug("[SAVE_TRACE {TraceId}] STEP 1 - POST Allocate for {AssetPath}", traceId, assetPath);
            var assetInfo = await PostAssetStatus(catalogUid, assetPath, "allocate");
            _logger.LogDebug("[SAVE_TRACE {TraceId}] STEP 1 DONE - Allocate returned version={Version} storePath={StorePath}",
                traceId, assetInfo.Version, assetInfo.StorePath);

            // This check runs after the allocate call has already succeeded. If it throws here,
            // the allocated version is left without bytes and without a save.
            if (this._grantsAndTokensMgr == null)
            {
                _logger.LogError("[SAVE_TRACE {TraceId}] ERROR: _grantsAndTokensMgr is null", traceId);
                throw new ApiException(500,"SaveAssetAsync _grantsAndTokensMgr is null");
            }
            // Save the asset in storage
            var assetToken = await this._grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "rw");
            if (_assetStore == null)
            {
                _logger.LogError("[SAVE_TRACE {TraceId}] ERROR: _assetStore is null", traceId);
                throw new ApiException(500, "SaveAssetAsync _assetStore is null");
            }
            _logger.LogDebug("[SAVE_TRACE {TraceId}] STEP 2 - PutAsync to {StorePath}", traceId, assetInfo.StorePath);
            await _assetStore.PutAsync(fileData, assetInfo.StorePath, assetToken);
            _logger.LogDebug("[SAVE_TRACE {TraceId}] STEP 2 DONE - PutAsync completed", traceId);

            // Mark the asset as saved
            _logger.LogDebug("[SAVE_TRACE {TraceId}] STEP 3 - POST Save with version={Version} for {AssetPath}",
                traceId, assetInfo.Version, assetPath);
            // The save result comes from the backend and may differ from the allocate result.
            // Callers should use this returned AssetInfo, not the one from allocate.
            var saveResult= await PostAssetStatus(catalogUid, assetPath, "save", assetInfo.Version);
            _logger.LogDebug("[SAVE_TRACE {TraceId}] STEP 3 DONE - Save returned version={Version} storePath={StorePath}",
                traceId, saveResult.Version, saveResult.StorePath);

            _logger.LogInformation("[SAVE_TRACE {TraceId}] SaveBinaryAssetAsync SUCCESS for {AssetPath}", traceId, assetPath);
            return saveResult;
        }
        
        /// <summary>
        /// Save the bytes of a cloned asset in storage at the store path of the given asset info
        /// </summary>
        /// <param name="catalogUid">the Catalog UID that owns the asset</param>
        /// <param name="assetInfo">the asset info holding the store path</param>
        /// <param name="fileData">the file as a byte array</param>
        public async Task SaveBinaryAssetCloneAsync(string catalogUid, AssetInfo assetInfo, byte[] fileData)
        {
            _logger.LogInformation("SaveBinaryAssetCloneAsync {CatalogUid} at {AssetPath} with {ByteCount} bytes",
                catalogUid, assetInfo.AssetPath, fileData.Length);
           
            // Save the clone asset in storage
            var assetToken = await this._grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "rw");
            await _assetStore.PutAsync(fileData, assetInfo.StorePath, assetToken);
        }

        public async Task<AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, byte[] fileData)
        {
            // Actual implementation
            return await SaveBinaryAssetAsync(catalogUid, assetPath, fileData);
        }

        public async Task<AssetInfo> SaveStringAssetAsync(string catalogUid, string assetPath, string content)
        {
            // Strings are stored as UTF-8 bytes, and GetAsStringAsync decodes them with UTF-8 as
            // well, so the two match.
            var fileData = System.Text.Encoding.UTF8.GetBytes(content);
            return await SaveBinaryAssetAsync(catalogUid, assetPath, fileData);
        }

        public async Task<AssetInfo> SaveUriAssetAsync(string catalogUid, string assetPath, Uri uri)
        {
            // Allocate an asset version
            var assetInfo = await PostAssetStatus(catalogUid, assetPath, "allocate");

            // Save the asset in storage
            var assetToken = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "rw");
            await _assetStore.PutUriAsync(uri, assetInfo.StorePath, assetToken);

            // Mark the asset as saved
            return await PostAssetStatus(catalogUid, assetPath, "save", assetInfo.Version);
        }

        public async Task<AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, string url)
        {
            // new Uri throws UriFormatException for a malformed or relative url before any
            // allocate is posted.
            return await SaveUriAssetAsync(catalogUid, assetPath, new Uri(url));
        }

        /// <summary>
        /// Every asset state change is posted here, using the operations "allocate", "save" and
        /// "delete". A null version is sent as 0, which is what allocate and delete send. Only
        /// "save" passes the version that allocate returned.
        /// </summary>
        private async Task<AssetInfo> PostAssetStatus(string catalogUid, string assetPath, string assetOperation, int? version = null)
        {
            var grantQuery = "";
            // The null-conditional allows _grantsAndTokensMgr to be null here, unlike the asset
            // token calls, which dereference it directly. A "rw" grant is only added when the
            // manager has one for this catalog.
            var grant = _grantsAndTokensMgr?.GetGrantToken(_catalogType, catalogUid, "rw");
            if (grant is not null)
            {
                // There is no other query string on this URI, so the grant always opens it with
                // "?".
                grantQuery = "?grant=" + grant.GrantToken;
            }
            var uri = $"/manifest/v1/{_catalogType}/{catalogUid}/asset{grantQuery}";
            var assetRequest = new AssetSaveRequest
            {
                AssetPath = assetPath,
                Operation = assetOperation,
                Version = version ?? 0
            };
            var response = await _rest.Post<AssetInfo>(uri, SnakeSerializer.Serialize(assetRequest), _login.AccessToken());
            if (response is null || !response.Success || response.Data is null)
            {
                var errorCode = response?.ErrorCode ?? 400;
                var errorMessage = response?.ErrorMessage ?? "Failed to save asset";
                throw new ApiException(errorCode, errorMessage);
            }
            return response.Data;
        }

        public async Task<AssetInfo> DeleteAssetAsync(string catalogUid, string assetPath)
        {
            // If this catalog type is UNVERSIONED and the latest version of this asset has
            // bytes in storage, hard-delete it up front. Does BEFORE the backend's Delete operation
            // because the backend validate the operation and reject with 400 if the latest version is
            // already a tombstone. Hard deleting the tombstone triggers backend's own check "not found is success" fallback.
            if (CatalogBehaviour.IsUnversionedPath(_catalogType))
            {
                AssetInfo? latest = null;
                try
                {
                    latest = await GetLatestAssetInfo(catalogUid, assetPath);
                }
                catch (ApiException e) when (e.ErrorCode == 404)
                {
                    // Asset doesn't exist yet — nothing to clean up.
                }
                // An asset with no StorePath has nothing in storage, so the storage delete is
                // skipped and only the backend delete op runs.
                if (latest is not null && !string.IsNullOrEmpty(latest.StorePath))
                {
                    // Deleting bytes in storage needs an "adm" asset token, while writes use "rw"
                    // and reads use "ro".
                    var assetToken = await this._grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "adm");
                    await _assetStore.DeleteAsync(latest.StorePath, assetToken);
                }
            }
            // Now let the backend mark the asset deleted (soft "delete" op) for both
            // versioned (history-preserving tombstone) and unversioned (catalog lets the latest entry the be deleted) catalogs.
            return await PostAssetStatus(catalogUid, assetPath, "delete");
        }

        public async Task<AssetInfo> DeleteAssetInStoreAsync(string catalogUid, AssetInfo assetInfo)
        {
            // Delete the asset in storage
            var assetToken = await this._grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "adm");
            // The manifest is not updated here, only storage is. The AssetInfo passed in is
            // returned unchanged.
            await _assetStore.DeleteAsync(assetInfo.StorePath, assetToken);
            // done
            return assetInfo;
        }

        /// <summary>
        /// Acquire a public-file token for the given catalog.
        /// </summary>
        /// <param name="catalogUid">The catalog UID</param>
        /// <param name="fileName">The public file name</param>
        /// <param name="accessLevel">Wanted access level ro or rw or adm</param>
        /// <returns>CatalogAssetToken</returns>
        /// <exception cref="ApiException">Thrown if the token call fails</exception>
        public async Task<CatalogAssetToken> GetPublicFileTokenAsync(string catalogUid, string fileName, string accessLevel)
        {
            // fileName and accessLevel are put into the path without escaping. Names that contain
            // '/' or '?' change the route.
            var response = await _rest.Get<CatalogAssetToken>(
                $"/catalog/v1/{_catalogType}/publicfile/{accessLevel}/{catalogUid}/{fileName}",
                _login.AccessToken());
            if (response is null || !response.Success || response.Data is null)
            {
                var errorCode = response?.ErrorCode ?? 400;
                var errorMessage = response?.ErrorMessage ?? $"Failed to get the public file token for {catalogUid}/{fileName}";
                throw new ApiException(errorCode, errorMessage);
            }
            return response.Data;
        }

        /// <summary>
        /// Save a public file to a catalog.
        /// </summary>
        /// <param name="catalogUid">Catalog UID that owns the public file.</param>
        /// <param name="fileName">The public file name.</param>
        /// <param name="fileData">Bytes to write (non-empty).</param>
        /// <returns>StoreFolder path of the public file</returns>
        public async Task<string> SavePublicFileAsync(string catalogUid, string fileName, byte[] fileData)
        {
            // An empty payload is refused before a token is requested, so no storage write is
            // attempted.
            if (fileData == null || fileData.Length == 0)
            {
                throw new ApiException(400, "Null or empty fileData");
            }
            // The token call returns the store folder together with its access token. The bytes
            // are written to StoreFolder, and that path is what the caller gets back.
            var token = await GetPublicFileTokenAsync(catalogUid, fileName, "rw");
            await _assetStore.PutAsync(fileData, token.StoreFolder, token.AssetToken);
            _logger.LogInformation("Public file published: {CatalogType}/{CatalogUid}/{FileName} at {StorePath} ({ByteCount} bytes)",
                _catalogType, catalogUid, fileName, token.StoreFolder, fileData.Length);
            return token.StoreFolder;
        }

        /// <summary>
        /// Delete a catalog public file.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="fileName">File name</param>
        /// <exception cref="ApiException">Thrown if the token call fails</exception>
        public async Task DeletePublicFileAsync(string catalogUid, string fileName)
        {
            // Removal asks for an "adm" token for the same file path. The StoreFolder it returns
            // is the target of the delete.
            var token = await GetPublicFileTokenAsync(catalogUid, fileName, "adm");
            await _assetStore.DeleteAsync(token.StoreFolder, token.AssetToken);
            _logger.LogInformation("Public file removed: {CatalogType}/{CatalogUid}/{FileName} at {StorePath}",
                _catalogType, catalogUid, fileName, token.StoreFolder);
        }

        public async Task<byte[]> GetAsBytesAsync(string catalogUid, AssetInfo assetInfo)
        {
            var token = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "ro");
            return await _assetStore.GetAsBytesAsync(assetInfo.StorePath, token);
        }

        public async Task<string> GetAsStringAsync(string catalogUid, AssetInfo assetInfo)
        {
            var token = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "ro");
            var bytes = await _assetStore.GetAsBytesAsync(assetInfo.StorePath, token);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public async Task<FileInfo> GetAsFileAsync(string catalogUid, AssetInfo assetInfo)
        {
            var token = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "ro");
            return await _assetStore.GetAsFileAsync(assetInfo.StorePath, token);
        }

        public async Task<FileInfo> GetAsFileAsync(string catalogUid, AssetInfo assetInfo, FileInfo destinationFile)
        {
            var token = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "ro");
            return await _assetStore.GetAsFileAsync(assetInfo.StorePath, token, destinationFile);
        }

        public async Task<UrlAccess> GetAsUrlAccessAsync(string catalogUid, AssetInfo assetInfo)
        {
            var token = await _grantsAndTokensMgr.GetAssetToken(_catalogType, catalogUid, "ro");
            return await _assetStore.GetAsUrlAccessAsync(assetInfo.StorePath, token);
        }

        /// <summary>
        /// Store Reference with no retry
        /// </summary>
        /// <param name="localCatalogUid">Where the link is saved</param>
        /// <param name="localAssetPath">The asset that accepts the reference</param>
        /// <param name="referencedCatalogType">The catalog type of the link</param>
        /// <param name="referencedCatalogUid">The catalog value of the link</param>
        /// <param name="referencedAssetPath">The remote asset value of the link</param>
        /// <param name="LockedVersion">The locked version of the remote asset</param>
        /// <returns>ReferencedAssetInfo on success</returns>
        /// <exception cref="ApiException">Thrown if the POST fails</exception>
        public async Task<ReferencedAssetInfo> ReferenceAsset(string localCatalogUid, string localAssetPath,
            string referencedCatalogType, string referencedCatalogUid, string referencedAssetPath, int LockedVersion)
        {
            return await PostAssetReference(localCatalogUid, localAssetPath,
                        referencedCatalogType, referencedCatalogUid, referencedAssetPath, LockedVersion,
                        "save");
        }
        /// <summary>
        /// Delete an Asset Reference with no retry
        /// </summary>
        /// <param name="localCatalogUid">Where the link is saved </param>
        /// <param name="localAssetPath">The asset that owns the link</param>
        /// <returns>ReferencedAssetInfo of the removed link</returns>
        /// <exception cref="ApiException">Thrown if the POST fails</exception>
        public async Task<ReferencedAssetInfo> DereferenceAsset(string localCatalogUid, string localAssetPath)
        {
            // Dereferencing sends empty reference fields and locked version 0. Only the local path
            // and the "delete" op matter for it.
            return await PostAssetReference(localCatalogUid, localAssetPath, "", "", "", 0,
                "delete");
        }

        private async Task<ReferencedAssetInfo> PostAssetReference(string localCatalogUid, string localAssetPath,
            string referencedCatalogType, string referencedCatalogUid, string referencedAssetPath, int LockedVersion,
            string assetOperation)
        {
            var uri = $"/manifest/v1/{_catalogType}/{localCatalogUid}/reference";
            var assetRefRequest = new AssetReferenceRequest
            {
                AssetPath = localAssetPath,
                RefCatalogType = referencedCatalogType,
                RefCatalogUid = referencedCatalogUid,
                RefAssetPath = referencedAssetPath,
                LockedRefVersion = LockedVersion,
                Operation = assetOperation
            };
            var response = await _rest.Post<ReferencedAssetInfo>(uri, SnakeSerializer.Serialize(assetRefRequest), _login.AccessToken());
            if (response is null || !response.Success || response.Data is null)
            {
                var errorCode = response?.ErrorCode ?? 400;
                var errorMessage = response?.ErrorMessage ?? "Failed to reference asset";
                throw new ApiException(errorCode, errorMessage);
            }
            return response.Data;
        }

        /// <summary>
        /// Get the latest asset info for a given asset path
        /// </summary>
        /// <param name="catalogUid">the catalog uid</param>
        /// <param name="assetPath">the asset path</param>
        /// <returns>AssetInfo</returns>
        public async Task<AssetInfo> GetLatestAssetInfo(string catalogUid, string assetPath)
        {
            try
            {
                var grantParams = "";

                // Check optional catalog grant
                var grant = _grantsAndTokensMgr.GetGrantToken(_catalogType, catalogUid, "ro");
                if (grant != null)
                {
                    // The assetpath parameter always opens the query, so the grant is added with
                    // "&".
                    grantParams += "&grant=" + grant.GrantToken;
                }
                string uri = $"/manifest/v1/{_catalogType}/{catalogUid}/assetinfo?assetpath={Uri.EscapeDataString(assetPath)}{grantParams}";
                var response = await _rest.Get<AssetInfo>(uri, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to get asset info";
                    throw new ApiException(errorCode, errorMessage);
                }
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error getting {CatalogType} asset info: {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        public async Task<ChangedAssetsResponse> GetChangedAssets(ChangedAssetsRequest request)
        {
            try
            {
                // Translate to REST request  and calculate download tokens
                RestChangedAssetsRequest restRequest = new RestChangedAssetsRequest();

                // Each catalog in the request gets its own entry. The grant list only has items
                // for catalogs where a read-only grant is held, so the two lists can differ in
                // length.
                foreach (var catalog in request.AssetsAndVersions)
                {
                    restRequest.CatalogAssetsAndVersions.Add(new CatalogAssetsAndVersion()
                    {
                        CatalogUid = catalog.Key,
                        AssetsAndVersions = new(catalog.Value)
                    });
                    // Optional Catalog Grant
                    var grant = _grantsAndTokensMgr.GetGrantToken(_catalogType, catalog.Key, "ro");
                    if (grant != null)
                    {
                        restRequest.CatalogGrantTokens.Add(new CatalogGrantToken()
                        {
                            CatalogUid = catalog.Key,
                            GrantToken = grant.GrantToken
                        });
                    }
                }
                // Send REST request -  POST /manifest/v1/{catalogType}/getchangedassets
                string uri = $"/manifest/v1/{_catalogType}/getchangedassets";
                var response = await _rest.Post<List<RestCatalogChangedAssets>>(uri, 
                        SnakeSerializer.Serialize(restRequest), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to get asset info";
                    throw new ApiException(errorCode, errorMessage);
                }
                // Translate response from List<CatalogChangedAssets>  to Dictionnary<string, CatalogChangedAssets>
                ChangedAssetsResponse chrResponse = new ChangedAssetsResponse();
                foreach (var catalog in response.Data)
                {
                    // Dictionary.Add throws ArgumentException if the server returns the same
                    // CatalogUid twice. That exception is turned into a 400 ApiException by the
                    // catch below.
                    chrResponse.ChangedAssets.Add(catalog.CatalogUid, new CatalogChangedAssets
                    {
                        IsDeleted = catalog.IsDeleted,
                        UpdatedAssets = catalog.UpdatedAssets,
                        DeletedAssets = catalog.DeletedAssets,
                    });
                }
                return chrResponse;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error getting {CatalogType} asset info: {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
        }
        /// <summary>
        /// Imports a batch of asset operations as part of a migration.
        /// </summary>
        /// <param name="catalogUid">The catalog UID this batch applies to.</param>
        /// <param name="operations">The batch of operations to import.</param>
        public async Task ImportOperationsAsync(string catalogUid, List<AssetOperation> operations)
        {
            try
            {
                var uri = $"/manifest/v1/{_catalogType}/{catalogUid}/import-operations";
                var response = await _rest.Post<object>(uri, SnakeSerializer.Serialize(operations), _login.AccessToken());
                if (response is null || !response.Success)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to import operations";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Imported operations for {CatalogType}/{CatalogUid}", _catalogType, catalogUid);
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error importing {CatalogType} operations for {CatalogUid}: {Message}", _catalogType, catalogUid, e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Get Collection History for a given catalog
        /// </summary>
        /// <param name="catalogUid">the catalog uid</param>
        /// <returns>A page of asset operations</returns>
        public async Task<CursorPagedList<AssetOperation>> GetCollectionHistory(string catalogUid, int fromVersion, int toVersion,
            bool ascending, int pageSize, string? cursor = null)
        {
            try
            {
                var queryParams = "";

                // Add Grant
                var grant = _grantsAndTokensMgr.GetGrantToken(_catalogType, catalogUid, "ro");
                if (grant != null)
                {
                    // Each parameter is built with a leading "&". The first character is removed
                    // once at the end and replaced with "?". For example, a grant g and pageSize
                    // 50 give "?grant=g&pageSize=50".
                    queryParams += "&grant=" + grant.GrantToken;
                }
                string uri = $"/manifest/v1/{_catalogType}/{catalogUid}/history";
                // Zero or negative values for fromVersion, toVersion and pageSize leave those
                // parameters out, so the server defaults apply. ascending is only sent when true.
                if (fromVersion > 0) queryParams += $"&fromVersion={fromVersion}";
                if (toVersion > 0) queryParams += $"&toVersion={toVersion}";
                if(ascending) queryParams += $"&ascending={ascending}";
                if (pageSize > 0) queryParams += $"&pageSize={pageSize}";
                if (!string.IsNullOrEmpty(cursor))
                {
                    // The cursor is added without escaping, unlike GetAllInternal, which escapes
                    // it.
                    queryParams += "&cursor=" + cursor;
                }
                if (!string.IsNullOrEmpty(queryParams))
                {
                    queryParams = queryParams.Substring(1);
                    uri += "?" + queryParams;
                }
                var response = await _rest.Get<CursorPagedList<AssetOperation>>(uri, _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to list catalog entries";
                    throw new ApiException(errorCode, errorMessage);
                }
                var history = response.Data;
                _logger.LogInformation("Retrieved {CatalogType} assets collection history for {CatalogUid}, from {FromVersion} to {ToVersion}",
                    _catalogType, catalogUid, fromVersion, toVersion);
                return history;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error listing {CatalogType} History : {Message}", _catalogType, e.Message);
                throw new ApiException(400, e.Message);
            }
 
        }
        /// <summary>
        /// Acquire a Grant of access to neighbor catalog
        /// </summary>
        /// <param name="catalogUid"></param>
        /// <param name="accessLevel"></param>
        /// <param name="durationInSecs"></param>
        /// <returns></returns>
        public async Task<CatalogAccessGrant?> AcquireGrant(string catalogUid, string accessLevel, int durationInSecs)
        {
            try
            {
                var grantRequest = new CatalogGrantRequest
                {
                    CatalogUid = catalogUid,
                    AccessLevel = accessLevel,
                    DurationInSecs = durationInSecs
                };
                // call POST /catalog/v1/{catalogType}/grant
                // this will get the grant for the catalog entry
                var response = await _rest.Post<CatalogAccessGrant>(
                    $"/catalog/v1/{_catalogType}/grant",
                    SnakeSerializer.Serialize(grantRequest),
                    _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to Get A Grant.";
                    throw new ApiException(errorCode, errorMessage);
                }
                var grant = response.Data;
                _logger.LogInformation("Retrieved Grant for {CatalogUid}, AccessLevel={AccessLevel}, Duration={DurationInSecs}",
                    catalogUid, accessLevel, durationInSecs);
                return grant;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error Acquiring Grant : {Message}", e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        /// <summary>
        /// Acquire a one-shot Widget Publish Grant for the catalog as a whole
        /// Usage : uploading widget artifacts inside a fresh portable bundle under
        ///         widgets/{projectId}/. 
        /// </summary>
        public async Task<CatalogAccessGrant?> AcquireWidgetPublishGrant(string catalogUid)
        {
            try
            {
                var response = await _rest.Post<CatalogAccessGrant>(
                    $"/catalog/v1/{_catalogType}/{catalogUid}/widget-publish-grant",
                    "{}",
                    _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to acquire widget-publish grant.";
                    throw new ApiException(errorCode, errorMessage);
                }
                var grant = response.Data;
                // The grant is stored in the token manager before it is returned, so later asset
                // calls on this catalog can pick it up.
                _grantsAndTokensMgr?.ApplyGrant(grant);
                _logger.LogInformation("Acquired widget-publish grant for {CatalogUid}, ValidUntil={ValidUntil}",
                    catalogUid, grant.ValidUntil);
                return grant;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error acquiring widget-publish grant: {Message}", e.Message);
                throw new ApiException(400, e.Message);
            }
        }
        /// <summary>
        /// Cleanup the asset history of a catalog since a specific date
        /// To remove creatio nand deletion events
        /// </summary>
        /// <param name="catalogUid"></param>
        /// <param name="beforeDate">Epoch ms date </param>
        /// <returns>Cleanup Report</returns>
        public async Task<CleanupReport?> Cleanup(string catalogUid, long beforeDate)
        {
            try
            {
                var cleanupRequest = new CleanupRequest
                {
                    BeforeDate = beforeDate
                };
                // call POST /manifest/v1/{catalogType}/{catalogUid}/cleanup
                var uri = $"/manifest/v1/{_catalogType}/{catalogUid}/cleanup";
                var response = await _rest.Post<CleanupReport>(uri, SnakeSerializer.Serialize(cleanupRequest), _login.AccessToken());
                if (response is null || !response.Success || response.Data is null)
                {
                    var errorCode = response?.ErrorCode ?? 400;
                    var errorMessage = response?.ErrorMessage ?? "Failed to Cleanup Assets History";
                    throw new ApiException(errorCode, errorMessage);
                }
                _logger.LogInformation("Cleaned up Assets History for {CatalogUid} before {BeforeDate}",
                    catalogUid, beforeDate);
                return response.Data;
            }
            catch (Exception e) when (e is not ApiException)
            {
                _logger.LogWarning("Error Cleaning up Assets History : {Message}", e.Message);
                throw new ApiException(400, e.Message);
            }
        }

        // ---------- Integrator: zip byte transport APIs are additive helpers over existing APIs ----------

        /// <summary>
        /// Export all of the catalog's own assets into a zip stream.
        /// Each asset's path in the zip is its relative asset path, and its bytes are the asset's current content.
        /// Additive helper - does not touch wire-protocol layer.
        /// </summary>
        /// <param name="catalogUid">the catalog UID to export assets from</param>
        /// <param name="outputStream">the stream the zip archive is written to</param>
        /// <exception cref="ApiException">400 if export fails, 404 if the catalog has no assets</exception>
        public async Task ExportAssetsToZip(string catalogUid, Stream outputStream)
        {
            var manifest = await GetAssetsCollection(catalogUid);
            // A manifest with a null or empty OwnAssets list is reported as 404. An empty zip is
            // never written in that case.
            if (manifest.OwnAssets == null || manifest.OwnAssets.Count == 0)
            {
                throw new ApiException(404, $"ExportAssetsToZip: catalog {catalogUid} has no assets to export");
            }
            // The archive is opened with leaveOpen so disposing it at the end of the method
            // finishes the zip's central directory without closing the caller's stream. The caller
            // still owns outputStream and must not read it back until this method has returned.
            using var archive = new System.IO.Compression.ZipArchive(outputStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true);
            foreach (var assetInfo in manifest.OwnAssets)
            {
                var assetBytes = await GetAsBytesAsync(catalogUid, assetInfo);
                // Entries whose bytes come back null are left out of the zip. The export can
                // therefore hold fewer files than the manifest lists, and no error is raised for
                // them.
                if (assetBytes is null)
                {
                    continue;
                }
                // The asset path is used as the zip entry name as it stands. ImportAssetsFromZip
                // reads it back from FullName, so a round trip keeps the same relative paths.
                var entry = archive.CreateEntry(assetInfo.AssetPath);
                using var entryStream = entry.Open();
                await entryStream.WriteAsync(assetBytes);
            }
        }

        /// <summary>
        /// Import every file found in a zip stream into the specified catalog.
        /// Each zip entry's full name is used as its relative asset path.
        /// Additive helper - does not touch wire-protocol layer.
        /// </summary>
        /// <param name="catalogUid">the catalog UID to import assets into</param>
        /// <param name="zipStream">a stream containing a zip archive</param>
        /// <exception cref="ApiException">400 if any asset save fails</exception>
        public async Task ImportAssetsFromZip(string catalogUid, Stream zipStream)
        {
            // leaveOpen keeps the caller's stream usable after the archive is disposed. The caller
            // keeps ownership of zipStream and must close it.
            using var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);

            int importedCount = 0;

            foreach (var entry in archive.Entries)
            {
                // ZipArchive exposes no directory flag, so skip an empty Name/FullName if any
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    using var entryStream = entry.Open();
                    using var ms = new MemoryStream();
                    await entryStream.CopyToAsync(ms);
                    var bytes = ms.ToArray();
                    // Each entry goes through the allocate, put, save sequence on its own. A
                    // failure partway through throws and leaves the entries already saved in
                    // place, so an import can stop half done.
                    await SaveBinaryAssetAsync(catalogUid, entry.FullName, bytes);
                    importedCount++;
                }
            }
            // A zip holding only directory entries, or no entries at all, counts as zero and is
            // reported as a bad request rather than as a silent no-op.
            if (importedCount == 0)
            {
                throw new ApiException(400, $"ImportAssetsFromZip: zip contains no files for catalog {catalogUid}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose has already run the cleanup, so the finalizer is suppressed and does not
            // call Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the asset store is disposed, and only on an explicit Dispose. From the finalizer,
        /// managed objects are left alone. The _disposed flag makes repeated calls a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _assetStore?.Dispose();
            }

            _disposed = true;
        }

        ~CatalogsApiImpl()
        {
            Dispose(false);
        }
    }
}
