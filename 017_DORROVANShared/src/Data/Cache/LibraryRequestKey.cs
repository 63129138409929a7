namespace DORROVAN.Shared.Data.Cache;

/// <summary>
/// Unified cache key structure for libraries, assets, and resources
/// Provides stable identification across sessions with a hash for persistent storage
/// </summary>
[Serializable]
public readonly struct LibraryRequestKey: IEquatable<LibraryRequestKey>
{
    /// <summary>
    /// Schema version for cache keys. Increment this when changing key generation logic.
    /// Version 2: Added "v2:" prefix to address-based hash inputs
    /// </summary>
    public const int SCHEMA_VERSION = 2;

    /// <summary>
    /// Hash of the composite key for stable persistent identification across sessions
    /// </summary>
    public string MD5 { get; }

    /// <summary>
    /// Type of request (determines how the key was generated)
    /// </summary>
    public RequestType Type { get; }

    /// <summary>
    /// Server catalog UID (for address-based keys)
    /// </summary>
    public string CatalogUid { get; }

    /// <summary>
    /// Asset path within catalog (for address-based keys)
    /// </summary>
    public string AssetPath { get; }

    /// <summary>
    /// Private constructor for factory methods only
    /// </summary>
    private LibraryRequestKey(string md5, RequestType type, string catalogUid, string assetPath)
    {
        // The key is built only through CreateAddressBased, so these fields always hold the
        // normalised catalog and path that were hashed.
        MD5 = md5;
        Type = type;
        CatalogUid = catalogUid;
        AssetPath = assetPath;
    }

    /// <summary>
    /// Create address-based cache key using catalog:path
    /// </summary>
    public static LibraryRequestKey CreateAddressBased(RequestType requestType, string? catalogUid = null, string? assetPath = null)
    {
        // CatalogHeaders drops any catalogUid, so every header request maps to one shared key.
        var catalogKey = requestType switch
        {
            RequestType.CatalogHeaders => "",
            RequestType.AssetManifest => catalogUid ?? "",
            RequestType.FolderManifest => catalogUid ?? "",
            _ => catalogUid ?? ""
        };
        // The manifest kinds ignore assetPath and use a fixed file name. Every other type uses
        // assetPath, or "" when it is null.
        var pathKey = requestType switch
        {
            RequestType.CatalogHeaders => "",
            RequestType.AssetManifest => "manifest.json",
            RequestType.FolderManifest => "_folders.json",
            _ => assetPath ?? ""
        };
        // Hash input example: AssetManifest for catalog "abc" hashes "v2:abc:manifest.json".
        var md5 = GenerateAddressBasedMD5Hash(catalogKey, pathKey);
        return new LibraryRequestKey(md5, requestType, catalogKey, pathKey);
    }

    /// <summary>
    /// Generate hash for address-based cache keys.
    /// Uses catalog UID + asset path with "v2:" prefix.
    /// Version 2 adds versioning to invalidate old cache entries.
    /// </summary>
    private static string GenerateAddressBasedMD5Hash(string? catalogUid = null, string? assetPath = null)
    {
        var key = new System.Text.StringBuilder();
        // This prefix changes every hash, so entries stored under unprefixed keys no longer match.
        key.Append("v2:");
        key.Append(catalogUid ?? "");
        key.Append(':');
        key.Append(assetPath ?? "");
        var keyString = key.ToString();
        // Generate truncated SHA-256 hash (first 16 bytes) for persistent storage
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(keyString));
        // Keeps 16 of SHA-256's 32 bytes, which gives 32 lowercase hex characters.
        return Convert.ToHexString(hashBytes, 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Short key for memory cache lookup - derived from the hash for efficiency
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public long ShortKey => Convert.ToInt64(MD5[^8..], 16); // Last 8 hex chars as long

    /// <summary>
    /// Cache key for storage identification
    /// Uses v2: prefix to ensure new cache entries (versioned keys)
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string CacheKey => $"v{SCHEMA_VERSION}:{MD5}";

    /// <summary>
    /// Human-readable description for logging
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string Description
    {
        get
        {
            var desc = Type.ToString();
            if (!string.IsNullOrEmpty(CatalogUid))
                desc += $" for catalog '{CatalogUid}'";
            if (!string.IsNullOrEmpty(AssetPath))
                desc += $" asset '{AssetPath}'";
            return desc;
        }
    }

    public bool Equals(LibraryRequestKey other)
    {
        // Equality uses only the hash, and Type is not hashed. An AssetManifest key and another
        // type keyed on the same catalog with path "manifest.json" are therefore equal.
        return MD5 == other.MD5;
    }

    public override bool Equals(object? obj)
    {
        return obj is LibraryRequestKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        // A default struct has a null MD5 and hashes to 0.
        return MD5?.GetHashCode() ?? 0;
    }

    public static bool operator ==(LibraryRequestKey left, LibraryRequestKey right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(LibraryRequestKey left, LibraryRequestKey right)
    {
        return !left.Equals(right);
    }

    public override string ToString()
    {
        return $"LibraryRequestKey[{MD5?[..8]}...] AddressBased {Type}:{CatalogUid}:{AssetPath}";
    }
}
