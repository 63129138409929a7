using System.Diagnostics.CodeAnalysis;

namespace DORROVAN.Shared.Data.Cache;

/// <summary>
/// Cache store of the library data manager: bytes by LibraryRequestKey with TTL and versions,
/// wiped when the cache code version or the user/server context changes. DiskCacheManager keeps
/// it on disk, MemoryCacheStorage in RAM.
/// </summary>
public interface ICacheStorage : IDisposable
{
    event Action? OnCacheClearingStarted;
    event Action? OnCacheClearingCompleted;

    Task<byte[]?> GetAsync(LibraryRequestKey requestKey);
    Task<byte[]?> GetAsync(LibraryRequestKey requestKey, int requiredAssetVersion);
    bool TryGetRecord(LibraryRequestKey requestKey, [MaybeNullWhen(false)] out CacheRecord? record);
    Task<bool> StoreAsync(LibraryRequestKey requestKey, byte[] data, TimeSpan? customTTL = null);
    Task<bool> StoreAsync(LibraryRequestKey requestKey, byte[] data, TimeSpan? customTTL, int version, int manifestVersion);
    Task<bool> RemoveAsync(LibraryRequestKey requestKey);
    Task<List<CacheRecord>> GetAllRecordsAsync();
    Task<CacheStatistics> GetStatisticsAsync();
    Task ClearAllAsync();

    Task EnsureCacheCodeVersionAsync();
    bool NeedsCacheCodeVersionUpdate();
    Task EnsureCacheContextAsync(string currentUserUid, string currentServerUrl, int currentCacheNumber);
    bool NeedsCacheContextUpdate(string currentUserUid, string currentServerUrl, int currentCacheNumber);

    void FireCacheClearingStarted();
    void FireCacheClearingCompleted();
}
