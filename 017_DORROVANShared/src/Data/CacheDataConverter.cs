namespace DORROVAN.Shared.Data;

using System;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;

/// <summary>
/// Conversion helpers for caching. Responsible for deterministic conversion between typed objects
/// and byte[] payloads. Keeps conversion logic independent of deserialization semantics.
/// </summary>
public static class CacheDataConverter
{
    /// <summary>
    /// Converts byte[] data back to the appropriate object type based on RequestType.
    /// </summary>
    /// <param name="bytes">Raw bytes from the cache service</param>
    /// <param name="requestType">Request type the bytes represent.</param>
    /// <returns>Converted object, or the raw bytes on failure.</returns>
    public static object ConvertBytesToObject(byte[] bytes, RequestType requestType)
    {
        if (bytes == null || bytes.Length == 0)
        {
            // A null input returns null and an empty array returns that same empty array, for
            // every request type, before any parsing is tried.
            return bytes;
        }

        try
        {
            switch (requestType)
            {
                case RequestType.FolderManifest:
                    // A JSON body of "null" gives a null manifest here rather than the raw bytes;
                    // only a thrown parse error falls back to the bytes.
                    return ConvertBytesToFolderManifest(bytes);
                case RequestType.AssetManifest:
                    return ConvertBytesToAssetManifest(bytes);
                case RequestType.CatalogHeaders:
                    // Unlike the manifests, headers never come back null: an unparsable-to-null
                    // body yields an empty list.
                    return ConvertBytesToCatalogHeaders(bytes);
                case RequestType.Thumbnail:
                case RequestType.RawBytes:
                    return bytes;  // Return raw bytes unchanged
                default:
                    // Fallback for unknown types - return bytes as-is
                    DLogger.LogWarning(null, $"[CacheDataConverter] Unknown RequestType: {requestType}, returning bytes");
                    return bytes;
            }
        }
        catch (Exception ex)
        {
            DLogger.LogError(null, $"[CacheDataConverter] Failed to convert bytes to object for {requestType}: {ex.Message}");
            // Callers can get byte[] back even for typed request types, so they must check the
            // result type before casting.
            return bytes; // Fallback to raw bytes on conversion failure
        }
    }

    /// <summary>
    /// Converts byte[] data back to a specific type with casting.
    /// </summary>
    /// <typeparam name="T">Target type</typeparam>
    /// <param name="bytes">Raw bytes</param>
    /// <param name="requestType">Request type</param>
    /// <returns>Typed object; throws if casting fails</returns>
    public static T? ConvertBytesToObject<T>(byte[] bytes, RequestType requestType)
    {
        object? result = ConvertBytesToObject(bytes, requestType);
        if (result is T typedResult)
        {
            return typedResult;
        }

        // A null result, from null input or a "null" JSON body, also ends up here, because null
        // never matches a type pattern.
        throw new InvalidCastException($"Cannot cast result of type {result?.GetType()} to {typeof(T)} for RequestType {requestType}");
    }

    /// <summary>
    /// Converts an object back to byte[] for service storage.
    /// </summary>
    /// <param name="data">Object to convert</param>
    /// <param name="requestType">Request type</param>
    /// <returns>Serialized bytes</returns>
    public static byte[] ConvertObjectToBytes(object data, RequestType requestType)
    {
        if (data == null)
        {
            return null;
        }

        try
        {
            // If already bytes, return as-is
            if (data is byte[] bytes)
            {
                return bytes;
            }

            switch (requestType)
            {
                case RequestType.FolderManifest:
                    if (data is LibraryFolderManifest manifest)
                    {
                        return ConvertFolderManifestToBytes(manifest);
                    }
                    break;
                case RequestType.AssetManifest:
                    if (data is lanrovel.shared.CatalogsMgr.Models.CatalogManifest assetManifest)
                    {
                        return ConvertAssetManifestToBytes(assetManifest);
                    }
                    break;
                case RequestType.Thumbnail:
                case RequestType.RawBytes:
                    if (data is string str)
                    {
                        return System.Text.Encoding.UTF8.GetBytes(str);
                    }
                    break;
            }

            // Always true at this point, since byte[] input returned earlier, so every unmatched
            // object, including CatalogHeaders data and a type that mismatches its request type,
            // is written as indented JSON. The warning below is never reached.
            if (!(data is byte[]))
            {
                return System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented));
            }

            DLogger.LogWarning(null, $"[CacheDataConverter] Unable to convert object of type {data.GetType()} to bytes for {requestType}");
            return null;
        }
        catch (Exception ex)
        {
            DLogger.LogError(null, $"[CacheDataConverter] Failed to convert object to bytes for {requestType}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Converts an object back to byte[] for service storage with type inference.
    /// </summary>
    /// <typeparam name="T">Object type to convert</typeparam>
    /// <param name="data">Object to convert</param>
    /// <param name="requestType">Request type</param>
    /// <returns>Serialized bytes</returns>
    public static byte[]? ConvertObjectToBytes<T>(T data, RequestType requestType)
    {
        if (data == null)
        {
            return null;
        }

        try
        {
            // Unlike the non-generic overload there is no JSON fallback: any mismatched pair
            // throws, the catch logs it, and the result is null.
            return (object)data switch
            {
                byte[] bytes => bytes,
                LibraryFolderManifest manifest when requestType == RequestType.FolderManifest => ConvertFolderManifestToBytes(manifest),
                lanrovel.shared.CatalogsMgr.Models.CatalogManifest manifest when requestType == RequestType.AssetManifest => ConvertAssetManifestToBytes(manifest),
                System.Collections.Generic.List<CatalogHeaderInfo> headers when requestType == RequestType.CatalogHeaders => System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(headers, Newtonsoft.Json.Formatting.Indented)),
                string str when requestType == RequestType.Thumbnail || requestType == RequestType.RawBytes => System.Text.Encoding.UTF8.GetBytes(str),
                _ => throw new ArgumentException($"Unsupported data type {typeof(T)} for RequestType {requestType}")
            };
        }
        catch (Exception ex)
        {
            DLogger.LogError(null, $"[CacheDataConverter] Failed to convert object to bytes for {requestType}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Determines if a RequestType should return strongly typed objects rather than raw bytes.
    /// </summary>
    /// <param name="requestType">Request type</param>
    /// <returns>True if it should be converted to typed object</returns>
    public static bool ShouldCacheAsObject(RequestType requestType)
    {
        // Must list the same request types that ConvertBytesToObject parses and GetExpectedType
        // maps to non-byte types.
        return requestType == RequestType.FolderManifest ||
               requestType == RequestType.AssetManifest ||
               requestType == RequestType.CatalogHeaders;
    }

    /// <summary>
    /// Gets the expected return type for a RequestType.
    /// </summary>
    /// <param name="requestType">Request type</param>
    /// <returns>Expected type</returns>
    public static Type GetExpectedType(RequestType requestType)
    {
        return requestType switch
        {
            RequestType.FolderManifest => typeof(LibraryFolderManifest),
            RequestType.AssetManifest => typeof(lanrovel.shared.CatalogsMgr.Models.CatalogManifest),
            RequestType.CatalogHeaders => typeof(System.Collections.Generic.List<CatalogHeaderInfo>),
            _ => typeof(byte[])
        };
    }

    // Private helper methods

    private static LibraryFolderManifest? ConvertBytesToFolderManifest(byte[] bytes)
    {
        var json = System.Text.Encoding.UTF8.GetString(bytes);
        LibraryFolderManifest? manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<LibraryFolderManifest>(json);
        if (manifest == null)
        {
            DLogger.LogError(null, "[CacheDataConverter] Failed to parse FolderManifest JSON");
        }

        return manifest;
    }

    private static byte[] ConvertFolderManifestToBytes(LibraryFolderManifest manifest)
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented);
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    private static lanrovel.shared.CatalogsMgr.Models.CatalogManifest? ConvertBytesToAssetManifest(byte[] bytes)
    {
        var json = System.Text.Encoding.UTF8.GetString(bytes);
        lanrovel.shared.CatalogsMgr.Models.CatalogManifest? manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<lanrovel.shared.CatalogsMgr.Models.CatalogManifest>(json);
        if (manifest == null)
        {
            DLogger.LogError(null, "[CacheDataConverter] Failed to parse AssetManifest JSON");
        }

        return manifest;
    }

    private static System.Collections.Generic.List<CatalogHeaderInfo> ConvertBytesToCatalogHeaders(byte[] bytes)
    {
        var json = System.Text.Encoding.UTF8.GetString(bytes);
        System.Collections.Generic.List<CatalogHeaderInfo>? result = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<CatalogHeaderInfo>>(json);
        if (result == null)
        {
            DLogger.LogError(null, "[CacheDataConverter] Failed to parse CatalogHeaders JSON");
            return new System.Collections.Generic.List<CatalogHeaderInfo>();
        }

        return result;
    }

    private static byte[] ConvertAssetManifestToBytes(lanrovel.shared.CatalogsMgr.Models.CatalogManifest manifest)
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented);
        return System.Text.Encoding.UTF8.GetBytes(json);
    }
}
