/*
 * Caches byte arrays in memory, keyed by the hash string of each LibraryRequestKey and paired with
 * a CacheRecord that holds TTL, access and version data. Reads hand back the stored array or null,
 * writes replace whatever sits under the same hash, and a separate pass evicts the least recently
 * accessed entries until a byte target is met. A stored code version and a stored
 * user/server/cache-number context each empty the whole cache when they change. After Dispose,
 * every operation returns an empty, false or null result instead of touching the dictionary.
 */
using System.Diagnostics.CodeAnalysis;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data.Cache;

/// <summary>
/// In-memory RAM cache storage for browser desktop environment.
/// Provides TTL-based expiration and simple key-based storage for cached data.
/// Uses LibraryRequestKey for standardized cache key format.
/// Implements ICacheStorage interface for compatibility with DiskCacheStorage.
/// </summary>
public class MemoryCacheStorage: ICacheStorage, IDisposable, IDiagnosticProvider
{
    /// <summary>
    /// Keyed by LibraryRequestKey.MD5, the same value key equality compares, so two equal keys
    /// always share one slot.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> m_Cache = [];
    /// <summary>
    /// Taken around dictionary access in the read, write, remove, eviction, statistics and
    /// diagnostics members.
    /// </summary>
    private readonly object m_Lock = new object();
    /// <summary>
    /// Once true, members return null, false, zero or an empty result instead of throwing.
    /// </summary>
    private bool m_IsDisposed;

    // Default cache TTL
    private readonly TimeSpan m_DefaultTTL = TimeSpan.FromHours(24);

    // Context flush state - matches DiskCacheStorage pattern
    private string m_UserContext = string.Empty;
    private string m_ServerContext = string.Empty;
    /// <summary>
    /// Starts at -1, so the first EnsureCacheCodeVersionAsync call always clears and records 4.
    /// </summary>
    private int m_StoredCodeVersion = -1;
    private int m_CacheNumber;
    /// <summary>
    /// False until the first EnsureCacheContextAsync call; while false, IsContextValid accepts any
    /// input.
    /// </summary>
    private bool m_HasContext;

    /// <summary>
    /// Raised only through FireCacheClearingStarted and FireCacheClearingCompleted; ClearAllAsync
    /// does not raise them itself.
    /// </summary>
    public event Action? OnCacheClearingStarted;
    public event Action? OnCacheClearingCompleted;

    public Task<byte[]?> GetAsync(LibraryRequestKey requestKey)
    {
        if (m_IsDisposed)
            return Task.FromResult<byte[]?>(null);

        lock (m_Lock)
        {
            // An entry whose record reports not valid counts as a miss but stays in the dictionary
            // until it is overwritten, removed or evicted.
            if (m_Cache.TryGetValue(requestKey.MD5, out var cacheEntry) && cacheEntry.Record.IsValid)
            {
                // Called only on hits; EvictLRUAsync orders entries by the record's LastAccessed.
                cacheEntry.Record.UpdateAccess();
                return Task.FromResult<byte[]?>(cacheEntry.Data);
            }
        }

        return Task.FromResult<byte[]?>(null);
    }

    public Task<byte[]?> GetAsync(LibraryRequestKey requestKey, int requiredAssetVersion)
    {
        if (m_IsDisposed)
            return Task.FromResult<byte[]?>(null);

        // A required version of zero or less skips the version comparison and goes straight to the
        // normal lookup.
        if (requiredAssetVersion > 0)
        {
            lock (m_Lock)
            {
                // Cached 3 with 5 required is a miss; cached 5 with 5 required, or a cached 0,
                // falls through to the validity check.
                if (m_Cache.TryGetValue(requestKey.MD5, out var cacheEntry)
                    && cacheEntry.Record.AssetVersion > 0            // 0 = never validated, fall back to TTL
                    && cacheEntry.Record.AssetVersion < requiredAssetVersion)
                {
                    DLogger.Log(this, $"MEMCACHE_VERSION_STALE: cached AssetVersion={cacheEntry.Record.AssetVersion} < required={requiredAssetVersion} for {requestKey} -- treating as cache miss");
                    // The stale entry is not removed; a later store under the same key replaces
                    // it.
                    return Task.FromResult<byte[]?>(null);
                }
            }
        }

        // The lock is released and taken again here, so the version check and the validity check
        // are two separate steps.
        return GetAsync(requestKey);
    }

    public bool TryGetRecord(LibraryRequestKey requestKey, [MaybeNullWhen(false)] out CacheRecord record)
    {
        // Assigned before the disposed check so the out parameter is set on every return path.
        record = null;
        if (m_IsDisposed)
            return false;

        lock (m_Lock)
        {
            if (m_Cache.TryGetValue(requestKey.MD5, out var cacheEntry) && cacheEntry.Record.IsValid)
            {
                record = cacheEntry.Record;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores asset and manifest versions of 0, which the versioned GetAsync never treats as stale.
    /// </summary>
    public Task<bool> StoreAsync(LibraryRequestKey requestKey, byte[] data, TimeSpan? customTTL = null)
        => StoreAsync(requestKey, data, customTTL, 0, 0);

    public Task<bool> StoreAsync(LibraryRequestKey requestKey, byte[] data, TimeSpan? customTTL, int assetVersion, int manifestVersion)
    {
        // Null data stores nothing and reports false.
        if (m_IsDisposed || data == null)
            return Task.FromResult(false);

        // With no custom TTL the entry gets 24 hours.
        var ttl = customTTL ?? m_DefaultTTL;
        var record = new CacheRecord(requestKey, string.Empty, data.Length, ttl);
        record.AssetVersion = assetVersion;
        record.ManifestVersion = manifestVersion;

        lock (m_Lock)
        {
            // The indexer replaces any existing entry under the same hash, dropping its old data
            // and record.
            m_Cache[requestKey.MD5] = new CacheEntry
            {
                Data = data,
                Record = record
            };
        }

        return Task.FromResult(true);
    }

    public Task<bool> RemoveAsync(LibraryRequestKey requestKey)
    {
        if (m_IsDisposed)
            return Task.FromResult(false);

        lock (m_Lock)
        {
            // Removing a missing key is not an error; the method still reports true.
            m_Cache.Remove(requestKey.MD5);
        }

        return Task.FromResult(true);
    }

    public Task<List<CacheRecord>> GetAllRecordsAsync()
    {
        if (m_IsDisposed)
            return Task.FromResult(new List<CacheRecord>());

        lock (m_Lock)
        {
            // Returns records without an IsValid filter, so expired ones are included.
            return Task.FromResult(m_Cache.Values.Select(e => e.Record).ToList());
        }
    }

    public Task<CacheStatistics> GetStatisticsAsync()
    {
        if (m_IsDisposed)
            return Task.FromResult(new CacheStatistics());

        lock (m_Lock)
        {
            // The disk-named statistics fields carry the in-memory entry count and byte total.
            return Task.FromResult(new CacheStatistics
            {
                TotalDiskEntries = m_Cache.Count,
                TotalDiskUsage = m_Cache.Values.Sum(e => (long)e.Data.Length)
            });
        }
    }

    public Task ClearAllAsync()
    {
        if (m_IsDisposed)
            return Task.CompletedTask;

        lock (m_Lock)
        {
            // Captured before Clear so the log reports how many entries were dropped.
            int count = m_Cache.Count;
            m_Cache.Clear();
            DLogger.Log(this, $"Cleared {count} in-memory cache entries");
        }

        return Task.CompletedTask;
    }

    public Task EnsureCacheCodeVersionAsync()
    {
        // Only flush cache if version actually changed
        if (m_StoredCodeVersion != 4)
        {
            // Once the stored version is 4, later calls leave the cache untouched.
            m_Cache.Clear();
            m_StoredCodeVersion = 4;
            DLogger.Log(this, $"Cache code version updated to {m_StoredCodeVersion}, memory cache cleared");
        }

        return Task.CompletedTask;
    }

    public bool NeedsCacheCodeVersionUpdate()
    {
        // True until EnsureCacheCodeVersionAsync has run once.
        return m_StoredCodeVersion != 4;
    }

    public Task EnsureCacheContextAsync(string currentUserUid, string currentServerUrl, int currentCacheNumber)
    {
        // On the very first call this is false because no context is stored yet, so nothing is
        // cleared.
        bool contextChanged = !IsContextValid(currentUserUid, currentServerUrl, currentCacheNumber);

        if (contextChanged)
        {
            // Context changed - flush existing cache and update context
            m_Cache.Clear();
            // Nulls are stored as empty strings, so null and empty count as the same context.
            m_UserContext = currentUserUid ?? string.Empty;
            m_ServerContext = currentServerUrl ?? string.Empty;
            m_CacheNumber = currentCacheNumber;
            DLogger.Log(this, "Cache context changed (user/server/cacheNumber), memory cache cleared");
        }

        if (!m_HasContext)
        {
            // Example: a first call with (u1, s1, 3) stores it without clearing; a later call with
            // (u1, s1, 4) clears the cache and stores 4.
            m_UserContext = currentUserUid ?? string.Empty;
            m_ServerContext = currentServerUrl ?? string.Empty;
            m_CacheNumber = currentCacheNumber;
            m_HasContext = true;
        }

        return Task.CompletedTask;
    }

    public bool NeedsCacheContextUpdate(string currentUserUid, string currentServerUrl, int currentCacheNumber)
    {
        return !IsContextValid(currentUserUid, currentServerUrl, currentCacheNumber);
    }

    /// <summary>
    /// While no context has been stored yet, any input counts as valid, so no
    /// clear happens.
    /// </summary>
    private bool IsContextValid(string userUid, string serverUrl, int cacheNumber)
    {
        // If no context is stored yet, context is considered valid (first run)
        if (!m_HasContext)
            return true;

        // Normalised the same way as the stored values so null and empty compare equal.
        var uid = userUid ?? string.Empty;
        var server = serverUrl ?? string.Empty;

        return m_UserContext == uid && m_ServerContext == server && m_CacheNumber == cacheNumber;
    }

    public Task<int> EvictLRUAsync(long targetBytes)
    {
        if (m_IsDisposed)
            return Task.FromResult(0);

        lock (m_Lock)
        {
            long currentSize = 0;
            foreach (var entry in m_Cache.Values)
                currentSize += entry.Data?.Length ?? 0;

            // At or below the target nothing is removed and 0 is returned.
            if (currentSize <= targetBytes)
                return Task.FromResult(0);

            // Copied so entries can be removed from m_Cache while iterating.
            var entries = new List<KeyValuePair<string, CacheEntry>>(m_Cache);
            // Oldest LastAccessed first, so the least recently read entries go first.
            entries.Sort((a, b) => a.Value.Record.LastAccessed.CompareTo(b.Value.Record.LastAccessed));

            int evicted = 0;
            foreach (var entry in entries)
            {
                // Example: entries of 40, 30 and 30 KB (total 100) with a 50 KB target remove 40
                // then 30, leaving 30 KB and returning 2.
                if (currentSize <= targetBytes) break;
                var entrySize = entry.Value.Data?.Length ?? 0;
                currentSize -= entrySize;
                m_Cache.Remove(entry.Key);
                evicted++;
            }

            // Integer division, so sizes under 1 KB log as 0.
            DLogger.Log(this, $"LRU eviction: removed {evicted} entries, new size ~{currentSize / 1024}KB");
            return Task.FromResult(evicted);
        }
    }

    public long GetTotalBytes()
    {
        if (m_IsDisposed)
            return 0;

        lock (m_Lock)
        {
            long total = 0;
            foreach (var entry in m_Cache.Values)
                total += entry.Data?.Length ?? 0;
            return total;
        }
    }

    public DiagnosticSnapshot GetDiagnostics()
    {
        // Has no disposed check; after Dispose it reports an empty cache.
        var snapshot = new DiagnosticSnapshot { SystemName = "MemoryCacheStorage" };
        lock (m_Lock)
        {
            long totalBytes = 0;
            foreach (var entry in m_Cache.Values)
                totalBytes += entry.Data?.Length ?? 0;
            // Adds a warning only above 50 MB; 60 MB of data logs as HIGH: 60MB.
            snapshot.Entries.Add(new DiagnosticEntry
            {
                Name = "m_Cache",
                Count = m_Cache.Count,
                EstimatedBytes = totalBytes,
                Warning = totalBytes > 50 * 1024 * 1024 ? $"HIGH: {totalBytes / 1024 / 1024}MB cached (threshold 50MB)" : null
            });
        }
        return snapshot;
    }

    public void FireCacheClearingStarted()
    {
        OnCacheClearingStarted?.Invoke();
    }

    public void FireCacheClearingCompleted()
    {
        OnCacheClearingCompleted?.Invoke();
    }

    public void Dispose()
    {
        if (m_IsDisposed)
            return;

        // Set before taking the lock, so later calls return at the first check.
        m_IsDisposed = true;

        lock (m_Lock)
        {
            m_Cache.Clear();
        }

        DLogger.Log(this, "Disposed");
    }

    /// <summary>
    /// Internal cache entry containing data and its accompanying record.
    /// </summary>
    private class CacheEntry
    {
        /// <summary>
        /// Required so an entry always has both its bytes and its record.
        /// </summary>
        public required byte[] Data { get; init; }
        public required CacheRecord Record { get; init; }
    }
}
