using lanrovel.client.Common.Network;
using lanrovel.client.CatalogsMgr.Storage;
using lanrovel.shared.CatalogsMgr.Models;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.CatalogsMgr;

/// <summary>
/// Configuration for CatalogsMgrApiImpl
/// </summary>
public class CatalogsMgrConfig
{
    /// <summary>
    /// Base URL for the CatalogsMgr API endpoint
    /// </summary>
    public string CatalogsMgrEndpoint { get; set; } = "http://localhost:5155";

    /// <summary>
    /// Type of asset store to use ("local" or "s3")
    /// </summary>
    public string AssetStoreType { get; set; } = "local";

    /// <summary>
    /// Root folder for local asset storage (used when AssetStoreType is "local")
    /// </summary>
    public string AssetStoreRootFolder { get; set; } = "/tmp/catalogs";

    /// <summary>
    /// Root URL for S3 asset store (used when AssetStoreType is "s3")
    /// </summary>
    public string AssetStoreS3RootUrl { get; set; } = "";

    /// <summary>
    /// Passed to every catalog API created by GetCatalog.
    /// </summary>
    public bool ForceTestEntries { get; set; } = false;
}


internal class CatalogsMgrApiImpl : ICatalogsMgrApi, IDisposable
{
    private bool ForceTestEntries { get; set; }

    private readonly ILogger<CatalogsMgrApiImpl> _logger;
    private readonly Network.ILogin _login;
    private readonly IRestApiClient _rest;
    private readonly IGrantsAndTokens _grantsAndTokensMgr;
    private readonly IAssetStore _assetStore;
    private readonly Dictionary<string, object> _catalogsApi = new();

    public CatalogsMgrApiImpl(
        ILogger<CatalogsMgrApiImpl> logger,
        CatalogsMgrConfig configProvider,
        Network.ILogin login)
    {
        _logger = logger;
        _login = login;
        _rest = new RestApiClient(logger, configProvider.CatalogsMgrEndpoint);
        _grantsAndTokensMgr = new GrantsAndTokensMgr(logger, _rest, login);

        // Initialize asset store based on configuration
        if (configProvider.AssetStoreType == "local")
        {
            _assetStore = new LocalFilesystemAssetStore(logger, configProvider.AssetStoreRootFolder);
        }
        else if (configProvider.AssetStoreType == "s3")
        {
            _assetStore = new S3AssetStore(logger, configProvider.AssetStoreS3RootUrl);
        }
        else if (configProvider.AssetStoreType == "server-defined")
        {
            _logger.LogError("Using server-defined asset store. Before instanciating CatalogsMgrApiImpl, retrieve the server info: config = CatalogConfigHelper.Instance.SetAssetConfigFromServer(config);");
            throw new ArgumentException("When Asset store type is 'server-defined', the config needs to be retrieved from the server first.");
        }
        else
        {
            // Store type matching is exact and case-sensitive, so "Local" or "S3" end up here.
            throw new ArgumentException("Unsupported asset store type: " + configProvider.AssetStoreType);
        }
        
        ForceTestEntries = configProvider.ForceTestEntries;
    }

    /// <summary>
    /// Testing constructor that accepts explicit dependencies
    /// </summary>
    public CatalogsMgrApiImpl(
        ILogger<CatalogsMgrApiImpl> logger,
        IRestApiClient rest,
        Network.ILogin login,
        IGrantsAndTokens grantsAndTokensMgr,
        IAssetStore assetStore)
    {
        _logger = logger;
        _login = login;
        _rest = rest;
        _grantsAndTokensMgr = grantsAndTokensMgr;
        _assetStore = assetStore;
    }
    /// <summary>
    /// Gets or creates a catalog API for the specified catalog type
    /// </summary>
    /// <typeparam name="T">The catalog entry type</typeparam>
    /// <param name="catalogType">The catalog type (e.g., "GameEngine")</param>
    /// <returns>Catalog API instance</returns>
    public ICatalogApi<T> GetCatalog<T>(string catalogType) where T : class, ICatalogEntry
    {
        // One instance is cached per catalog type, keyed by type name only; asking again with a
        // different T for a cached type throws InvalidCastException on the cast.
        if (_catalogsApi.TryGetValue(catalogType, out var api))
            return (ICatalogApi<T>)api;

        _logger.LogInformation("Creating new catalog API for {CatalogType} with type {TypeName}", catalogType, typeof(T).Name);
        
        var catalogApi = new CatalogsApiImpl<T>(
            _logger,
            _rest,
            _login,
            _grantsAndTokensMgr,
            _assetStore,
            catalogType,
            ForceTestEntries);
            
        _catalogsApi[catalogType] = catalogApi;

        return catalogApi;
    }

    public IAssetsApi GetAssetsApi(string catalogType)
    {
        // The cached object is returned only if it implements IAssetsApi; otherwise the catalog is
        // fetched or created as GameEngine, so a type first cached with another T fails the cast
        // inside GetCatalog.
        if (_catalogsApi.TryGetValue(catalogType, out var api) && api is IAssetsApi assetApi)
            return assetApi;

        var catalogApi = GetCatalog<lanrovel.shared.CatalogsMgr.Models.GameEngine>(catalogType);

        return catalogApi.GetAssetsApi();
    }

    /// <summary>
    /// Utility method to apply grants from a serialized CatalogAccessGrants string
    /// </summary>
    /// <param name="grant">Serialized grants string</param>
    public void ApplyGrants(string grant)
    {
        // Null or empty input is a warning and a no-op, not an error.
        if (string.IsNullOrEmpty(grant))
        {
            _logger.LogWarning("Empty grant provided to ApplyGrants");
            return;
        }

        // Deserialization or apply errors are logged and swallowed, so grants applied before the
        // failure stay applied and the caller gets no exception.
        try
        {
            var deserializedGrants = shared.CatalogsMgr.CatalogAccessGrants.Deserialize(grant);
            ApplyGrants(deserializedGrants);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error applying grants: {Message}", ex.Message);
        }
    }
    /// <summary>
    /// Utility method to apply each grant of a CatalogAccessGrants
    /// </summary>
    /// <param name="grants">Grants to apply</param>
    public void ApplyGrants(shared.CatalogsMgr.CatalogAccessGrants grants)
    {
        // Grants are applied from last to first, so when two grants touch the same target the one
        // listed first is applied last.
        for (int i = grants.Grants.Count-1; i >= 0; i--)
        {
            var grant = grants.Grants[i];
            _grantsAndTokensMgr.ApplyGrant(grant);

            _logger.LogInformation("Applied grant for {CatalogType}/{CatalogUid} to catalog API",
                grant.CatalogType, grant.CatalogUid);
        }
    }
    /// <summary>
    /// Gets the underlying REST API client
    /// </summary>
    /// <returns>REST API client instance</returns>
    public IRestApiClient GetRestApiClient()
    {
        return _rest;
    }
    
    /// <summary>
    /// Gets the asset store for asset management
    /// </summary>
    /// <returns>Asset store instance</returns>
    public IAssetStore GetAssetStore()
    {
        return _assetStore;
    }

    /// <summary>
    /// Disposes all catalog APIs
    /// </summary>
    public void Dispose()
    {
        // Catalog APIs are disposed before the grants manager and REST client they were built
        // with.
        foreach (var api in _catalogsApi.Values)
        {
            if (api is IDisposable disposableApi)
                disposableApi.Dispose();
        }
        _catalogsApi.Clear();
        // The REST client is disposed last because the grants manager was built on it.
        _grantsAndTokensMgr?.Dispose();
        _rest.Dispose();
    }
}
