namespace DORROVAN.Shared.Data.Cache;

/// <summary>
/// What a library request fetches; it picks the cache address (CacheAddressTransformer) and how
/// cached bytes are turned back into objects (CacheDataConverter).
/// </summary>
public enum RequestType
{
    RawBytes,
    FolderManifest,
    AssetManifest,
    CatalogHeaders,
    Thumbnail
}
