using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data.Cache
{
    /// <summary>
    /// Manages file-based caching keyed by MD5 request keys, with metadata.
    /// Non-UI component that handles all disk I/O operations.
    /// </summary>
    public class DiskCacheManager : ICacheStorage, IDisposable
    {
        private readonly CacheAddressManager m_AddressManager;
        private readonly string m_RecordsFilePath;
        private readonly CacheRecordsContainer m_RecordsContainer;
        private readonly object m_RecordsLock = new object();
        private readonly SemaphoreSlim m_SaveSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim m_StoreSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim m_RootSemaphore;
        private readonly TimeSpan m_DefaultTTL = TimeSpan.FromHours(24);
        private bool m_IsDisposed = false;

        /// <summary>
        /// Raised by FireCacheClearingStarted before a caller wipes the disk cache.
        /// </summary>
        public event Action? OnCacheClearingStarted;

        /// <summary>
        /// Raised by FireCacheClearingCompleted after a caller has wiped the disk cache.
        /// Subscribers should invalidate any in-memory state that mirrored the disk cache.
        /// </summary>
        public event Action? OnCacheClearingCompleted;

        /// <summary>
        /// Initializes a new instance of the DiskCacheManager class.
        /// </summary>
        /// <param name="cacheRoot">Root directory for cache storage.</param>
        public DiskCacheManager(string cacheRoot)
        {
            m_AddressManager = new CacheAddressManager(cacheRoot);
            m_RecordsFilePath = Path.Combine(cacheRoot, "records.json");
            m_RecordsContainer = new CacheRecordsContainer();
            // Managers built on the same cacheRoot string share one root semaphore, so their
            // stores and wipes are serialized against each other. The match is by exact string, so
            // two spellings of the same folder get separate semaphores.
            m_RootSemaphore = GetRootSemaphore(cacheRoot);

            // Load existing records
            LoadRecords();
            DLogger.Log(this, $"Initialized cacheRoot='{cacheRoot}'");
        }

        private static readonly object s_RootSemaphoresLock = new object();
        private static readonly Dictionary<string, SemaphoreSlim> s_RootSemaphores = new Dictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Gets the global count of root-level semaphores held by all DiskCacheManager instances.
        /// </summary>
        public static int GetRootSemaphoresCount()
        {
            lock (s_RootSemaphoresLock)
            {
                return s_RootSemaphores.Count;
            }
        }

        /// <summary>
        /// Gets or creates a SemaphoreSlim for the specified cache root.
        /// Uses a global registry to share the same semaphore across multiple manager instances.
        /// </summary>
        /// <param name="cacheRoot">Cache root path.</param>
        /// <returns>SemaphoreSlim shared for the cache root.</returns>
        private static SemaphoreSlim GetRootSemaphore(string cacheRoot)
        {
            // A null or empty root gets a private semaphore that is not registered, so it guards
            // only this instance.
            if (string.IsNullOrEmpty(cacheRoot))
                return new SemaphoreSlim(1, 1);

            lock (s_RootSemaphoresLock)
            {
                // Entries are added here and never removed in this class, so
                // GetRootSemaphoresCount only grows with each distinct root seen.
                if (!s_RootSemaphores.TryGetValue(cacheRoot, out SemaphoreSlim? semaphore))
                {
                    semaphore = new SemaphoreSlim(1, 1);
                    s_RootSemaphores[cacheRoot] = semaphore;
                }

                // semaphore is guaranteed to be non-null after the TryGetValue/assignment block
                return semaphore;
            }
        }

        /// <summary>
        /// Loads the records from disk.
        /// </summary>
        private void LoadRecords()
        {
            try
            {
                if (File.Exists(m_RecordsFilePath))
                {
                    string json = File.ReadAllText(m_RecordsFilePath);

                    // Try to load as new container format first
                    try
                    {
                        var container = JsonConvert.DeserializeObject<CacheRecordsContainer>(json);
                        // A file that parses as a container but has no Records loads nothing and
                        // does not fall back to the old format. Only a parse exception leads to
                        // the fallback.
                        if (container != null && container.Records != null)
                        {
                            lock (m_RecordsLock)
                            {
                                m_RecordsContainer.Metadata = container.Metadata ?? new CacheMetadata();
                                m_RecordsContainer.Records.Clear();
                                foreach (KeyValuePair<string, CacheRecord> keyValuePair in container.Records)
                                {
                                    m_RecordsContainer.Records[keyValuePair.Key] = keyValuePair.Value;
                                }
                            }
                            DLogger.Log(this, $"Loaded {m_RecordsContainer.Records.Count} cache records (new format) from {m_RecordsFilePath}");
                            DLogger.Log(this, $"Cache metadata: {m_RecordsContainer.Metadata}");
                        }
                    }
                    catch
                    {
                        // Fallback to old format (direct dictionary)
                        var records = JsonConvert.DeserializeObject<Dictionary<string, CacheRecord>>(json);
                        if (records != null)
                        {
                            lock (m_RecordsLock)
                            {
                                m_RecordsContainer.Records.Clear();
                                foreach (var kvp in records)
                                {
                                    m_RecordsContainer.Records[kvp.Key] = kvp.Value;
                                }
                                // Initialize metadata for old format
                                m_RecordsContainer.Metadata = new CacheMetadata();
                            }
                            DLogger.LogWarning(this, $"Migrated {m_RecordsContainer.Records.Count} cache records from old format");
                        }
                    }
                }

                // Clean up expired entries
                _ = Task.Run(CleanupExpiredEntriesAsync);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Failed to load records: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves the records to disk asynchronously.
        /// </summary>
        private async Task SaveRecordsAsync()
        {
            // One save at a time, so concurrent fire-and-forget saves cannot interleave writes to
            // records.json. Whichever save runs last decides the file content.
            await m_SaveSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                string json;
                CacheRecordsContainer container;
                // The dictionary is copied under the lock so that serializing and writing the file
                // happen outside it and do not block readers. The record objects themselves are
                // shared with the live container, not copied.
                lock (m_RecordsLock)
                {
                    container = new CacheRecordsContainer
                    {
                        Metadata = m_RecordsContainer.Metadata,
                        Records = new Dictionary<string, CacheRecord>(m_RecordsContainer.Records)
                    };
                }

                string? directoryPath = Path.GetDirectoryName(m_RecordsFilePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                json = JsonConvert.SerializeObject(container, Formatting.Indented);
                await File.WriteAllTextAsync(m_RecordsFilePath, json).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Failed to save records: {ex.Message}");
            }
            finally
            {
                m_SaveSemaphore.Release();
            }
        }

        /// <summary>
        /// Gets cached data by request key.
        /// </summary>
        /// <param name="requestKey">The library request key.</param>
        /// <returns>Byte array of cached data, or null if not found.</returns>
        public async Task<byte[]?> GetAsync(LibraryRequestKey requestKey)
        {
            if (m_IsDisposed)
            {
                return null;
            }

            try
            {
                string md5Key = requestKey.MD5;

                CacheRecord? record;
                lock (m_RecordsLock)
                {
                    // A missing or expired record is not yet a miss. A data file still on disk at
                    // the MD5 path is adopted with the default 24h TTL, which rebuilds entries
                    // after records.json was lost or reset.
                    if (!m_RecordsContainer.Records.TryGetValue(md5Key, out record) || !record.IsValid)
                    {
                        // FALLBACK: Check if file exists in cache folder even without a record
                        string filePath = m_AddressManager.GetCacheFilePathFromMD5(md5Key);
                        if (File.Exists(filePath))
                        {
                            // Recover the record from the existing file
                            long fileSize = new FileInfo(filePath).Length;
                            // The recovered record has no asset or manifest version (both stay at
                            // their defaults), so the versioned GetAsync cannot reject it as
                            // stale.
                            record = new CacheRecord(requestKey, filePath, fileSize, m_DefaultTTL);

                            // Add the recovered record to the container
                            m_RecordsContainer.Records[md5Key] = record;
                            DLogger.Log(this, $"RECOVERED RECORD: '{requestKey}' from existing file");
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                // Ensure record is not null before proceeding
                if (record is null)
                {
                    return null;
                }

                // Records with an empty FilePath, such as the meta records, fall back to the path
                // derived from the MD5 key.
                string diskFilePath = !string.IsNullOrEmpty(record.FilePath)
                    ? record.FilePath
                    : m_AddressManager.GetCacheFilePathFromMD5(md5Key);

                // The record points at a file that is gone, so the record is dropped and the drop
                // is persisted. Until that save lands, records.json on disk still lists it.
                if (!File.Exists(diskFilePath))
                {
                    lock (m_RecordsLock)
                    {
                        m_RecordsContainer.Records.Remove(md5Key);
                    }

                    _ = SaveRecordsAsync();
                    return null;
                }

                // Read the file
                byte[] data = await File.ReadAllBytesAsync(diskFilePath).ConfigureAwait(false);

                // Update access information
                record.UpdateAccess();
                _ = SaveRecordsAsync(); // Fire and forget

                return data;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Error getting cached data for {requestKey}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Attempts to get the cache record for a given request key without retrieving data.
        /// Optimized for refresh checks - only checks metadata, not file existence or data retrieval.
        /// </summary>
        /// <param name="requestKey">The library request key.</param>
        /// <returns>True if record exists and is valid; otherwise false.</returns>
        public bool TryGetRecord(LibraryRequestKey requestKey, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out CacheRecord? record)
        {
            record = null;
            if (m_IsDisposed)
            {
                return false;
            }

            string md5Key = requestKey.MD5;
            lock (m_RecordsLock)
            {
                // Only check metadata - fast lookup, no disk I/O
                if (m_RecordsContainer.Records.TryGetValue(md5Key, out record) && record.IsValid)
                {
                    return true;
                }
            }

            record = null;
            return false;
        }

        public async Task<byte[]?> GetAsync(LibraryRequestKey requestKey, int requiredAssetVersion)
        {
            if (m_IsDisposed)
            {
                return null;
            }

            // Check for version mismatch before returning data. Expired records are checked too,
            // because the unversioned read may adopt their file again without a version.
            CacheRecord? record;
            lock (m_RecordsLock)
            {
                m_RecordsContainer.Records.TryGetValue(requestKey.MD5, out record);
            }
            if (requiredAssetVersion > 0
                && record != null
                && record.AssetVersion > 0
                && record.AssetVersion < requiredAssetVersion)
            {
                DLogger.Log(this, "DISKCACHE_VERSION_STALE: cached AssetVersion=" + record.AssetVersion + " < required=" + requiredAssetVersion + " for " + requestKey.ToString() + " -- treating as cache miss");
                return null;
            }

            return await GetAsync(requestKey);
        }

        /// <summary>
        /// Stores data in the cache.
        /// </summary>
        /// <param name="requestKey">The library request key.</param>
        /// <param name="data">Data to cache.</param>
        /// <param name="customTTL">Optional custom TTL for this entry.</param>
        /// <returns>True if stored successfully; otherwise false.</returns>
        public async Task<bool> StoreAsync(LibraryRequestKey requestKey, byte[] data, TimeSpan? customTTL = null)
        {
            // Stores without versions record 0 for both, so these entries always pass the version
            // check.
            return await StoreAsync(requestKey, data, customTTL, 0, 0);
        }

        /// <summary>
        /// Stores data in the cache along with explicit asset and manifest versions.
        /// </summary>
        /// <param name="requestKey">The library request key.</param>
        /// <param name="data">Data to cache.</param>
        /// <param name="customTTL">Optional custom TTL for this entry.</param>
        /// <param name="assetVersion">Asset version from server manifest.</param>
        /// <param name="manifestVersion">Manifest version/timestamp for user staleness tracking.</param>
        /// <returns>True if stored successfully; otherwise false.</returns>
        public async Task<bool> StoreAsync(LibraryRequestKey requestKey, byte[] data, TimeSpan? customTTL, int assetVersion, int manifestVersion)
        {
            if (m_IsDisposed || data == null)
            {
                return false;
            }

            bool rootSemaphoreAcquired = false;
            // Locks are always taken root first, then store, the same order as in ClearAllAsync,
            // so a store and a wipe can never each hold one lock while waiting for the other.
            bool storeSemaphoreAcquired = false;

            try
            {
                // Acquire global root semaphore (shared across all DiskCacheManager instances)
                await m_RootSemaphore.WaitAsync().ConfigureAwait(false);
                rootSemaphoreAcquired = true;

                await m_StoreSemaphore.WaitAsync().ConfigureAwait(false);
                storeSemaphoreAcquired = true;

                string md5Key = requestKey.MD5;
                TimeSpan ttl = customTTL ?? m_DefaultTTL;
                string tempFilePath = m_AddressManager.GetTempFilePath(md5Key);
                // Data goes to a temp file first and is then moved into place, so the cache path
                // never holds a half-written file that GetAsync or the recovery path could pick
                // up.
                await File.WriteAllBytesAsync(tempFilePath, data);

                m_AddressManager.MoveTempToCache(md5Key);
                
                string filePath = m_AddressManager.GetCacheFilePathFromMD5(md5Key);
                // A store always replaces any existing record for the key, which resets expiry,
                // access count and versions.
                var record = new CacheRecord(requestKey, filePath, data.Length, ttl);
                record.AssetVersion = assetVersion;
                record.ManifestVersion = manifestVersion;
                

                lock (m_RecordsLock)
                {
                    m_RecordsContainer.Records[md5Key] = record;
                }

                // Save records in background
                _ = SaveRecordsAsync();

                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Error storing data for {requestKey}: {ex.Message}");
                return false;
            }
            finally
            {
                if (storeSemaphoreAcquired)
                    m_StoreSemaphore.Release();
                if (rootSemaphoreAcquired)
                    m_RootSemaphore.Release();
            }
        }

        // Reserved keys stored in the existing CacheRecordsContainer so we don't need
        // to change the on-disk JSON schema. These records don't represent real cached
        // files - their FilePath is intentionally empty and the DataType tells any
        // consumer to ignore them when iterating real cached entries.
        private const string META_LAST_SCAN_ADDRESS = "meta:last_catalog_scan";

        /// <summary>
        /// Current code-version stamp. Bump whenever a code change invalidates every
        /// previously-cached value, so the next launch auto-clears the disk cache.
        /// </summary>
        public const int CACHE_CODE_VERSION = 4;
        /// <summary>
        /// Meta records are keyed by hashing these fixed addresses with GetCacheKey, so they sit in
        /// the same dictionary as real entries and count towards GetStatisticsAsync.
        /// </summary>
        private const string META_CODE_VERSION_ADDRESS = "meta:cache_code_version";
        private const string META_USER_CONTEXT_ADDRESS = "meta:user_context";
        private const string META_SERVER_CONTEXT_ADDRESS = "meta:server_context";

        /// <summary>
        /// Returns the cache code version stored alongside the cached records, or -1 if
        /// none has been recorded yet (e.g. fresh install or legacy cache).
        /// </summary>
        public int GetStoredCacheCodeVersion()
        {
            try
            {
                string md5Key = m_AddressManager.GetCacheKey(META_CODE_VERSION_ADDRESS);
                lock (m_RecordsLock)
                {
                    // A stored version of 0 or below is reported as -1, so any non-positive stamp
                    // makes NeedsCacheCodeVersionUpdate true.
                    if (m_RecordsContainer.Records.TryGetValue(md5Key, out CacheRecord? record) && record.CacheCodeVersion > 0)
                    {
                        return record.CacheCodeVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"GetStoredCacheCodeVersion failed: {ex.Message}");
            }
            return -1;
        }

        /// <summary>
        /// Writes the current code version into the records container under a reserved
        /// meta-record key.
        /// </summary>
        public async Task SetStoredCacheCodeVersionAsync(int version)
        {
            try
            {
                string md5Key = m_AddressManager.GetCacheKey(META_CODE_VERSION_ADDRESS);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                lock (m_RecordsLock)
                {
                    if (!m_RecordsContainer.Records.TryGetValue(md5Key, out CacheRecord? metaRecord))
                    {
                        // The meta record expires in ten years so that expiry cleanup and IsValid
                        // checks keep it. It has an empty FilePath and size 0, so it adds nothing
                        // to disk usage.
                        metaRecord = new CacheRecord
                        {
                            MD5Key = md5Key,
                            OriginalAddress = META_CODE_VERSION_ADDRESS,
                            FilePath = string.Empty,
                            SizeBytes = 0,
                            ExpiresAt = DateTimeOffset.UtcNow.AddYears(10).ToUnixTimeSeconds(),
                            DataType = META_CODE_VERSION_ADDRESS
                        };
                        m_RecordsContainer.Records[md5Key] = metaRecord;
                    }
                    metaRecord.CacheCodeVersion = version;
                    metaRecord.Notes = null;
                    metaRecord.LastAccessed = now;
                }
                await SaveRecordsAsync();
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"SetStoredCacheCodeVersionAsync failed: {ex.Message}");
            }
        }

        /// <summary>
        /// If the stored cache code version doesn't match the running binary, wipe the
        /// disk cache and record the new version. Call once at startup before the cache
        /// gets read. Safe no-op when versions match.
        /// </summary>
        public async Task EnsureCacheCodeVersionAsync()
        {
            try
            {
                int stored = GetStoredCacheCodeVersion();
                // ClearAllAsync empties every record, the code-version meta record included, so
                // the new version must be written after the wipe. In the other order the stamp
                // would be erased and the cache would be wiped again on every launch.
                if (stored != CACHE_CODE_VERSION)
                {
                    // A failed wipe is logged inside ClearAllAsync and does not throw, so the new
                    // version is still recorded even when files were left behind.
                    await ClearAllAsync();
                    await SetStoredCacheCodeVersionAsync(CACHE_CODE_VERSION);
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"EnsureCacheCodeVersionAsync failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when the stored cache code version differs from the running binary.
        /// </summary>
        public bool NeedsCacheCodeVersionUpdate()
        {
            return GetStoredCacheCodeVersion() != CACHE_CODE_VERSION;
        }

        /// <summary>
        /// Fires the <see cref="OnCacheClearingStarted"/> event for any caller that needs
        /// to publish the start of a disk cache wipe.
        /// </summary>
        public void FireCacheClearingStarted() => OnCacheClearingStarted?.Invoke();

        /// <summary>
        /// Fires the <see cref="OnCacheClearingCompleted"/> event. Called after the caller
        /// has finished wiping files and records so subscribers can invalidate any mirrored
        /// in-memory state.
        /// </summary>
        public void FireCacheClearingCompleted() => OnCacheClearingCompleted?.Invoke();

        /// <summary>
        /// Returns true when the cache records should be wiped before reuse because the
        /// user or backend has changed since the records were written.
        /// </summary>
        /// <param name="currentUserUid">Current user UID (empty if unauthenticated).</param>
        /// <param name="currentServerUrl">Current server endpoint URL.</param>
        /// <param name="currentCacheNumber">Current cache number from the server.</param>
        /// <returns>True if the stored context does not match the current context.</returns>
        public bool NeedsCacheContextUpdate(string currentUserUid, string currentServerUrl, int currentCacheNumber)
        {
            lock(m_RecordsLock)
            {
                return !m_RecordsContainer.IsContextValid(currentUserUid, currentServerUrl, currentCacheNumber);
            }
        }

        /// <summary>
        /// Ensures the cache is valid for the given context, updating metadata and clearing cache if needed.
        /// </summary>
        /// <param name="currentUserUid">Current user UID.</param>
        /// <param name="currentServerUrl">Current server endpoint URL.</param>
        /// <param name="currentCacheNumber">Current cache number from the server.</param>
        public async Task EnsureCacheContextAsync(string currentUserUid, string currentServerUrl, int currentCacheNumber)
        {
            try
            {
                bool contextValid;
                lock(m_RecordsLock)
                {
                    contextValid = m_RecordsContainer.IsContextValid(currentUserUid, currentServerUrl, currentCacheNumber);
                }

                // ClearAllAsync clears records but not Metadata, so the new user, server and cache
                // number are written after the wipe and then persisted.
                if (!contextValid)
                {
                    await ClearAllAsync();

                    lock(m_RecordsLock)
                    {
                        m_RecordsContainer.UpdateMetadata(currentUserUid, currentServerUrl, currentCacheNumber);
                    }
                    await SaveRecordsAsync();
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"EnsureCacheContextAsync failed: {ex.Message}");

                // On error, clear cache as safety measure
                try
                {
                    // Any failure while checking or updating the context ends in a full wipe, so a
                    // cache whose context could not be confirmed is not reused.
                    await ClearAllAsync();
                }
                catch (Exception ex2)
                {
                    DLogger.LogError(this, $"Failed to clear cache after context validation error: {ex2.Message}");
                }
            }
        }


        /// <summary>
        /// Removes a cached entry.
        /// </summary>
        /// <param name="requestKey">The library request key.</param>
        /// <returns>True if removed successfully; otherwise false.</returns>
        public async Task<bool> RemoveAsync(LibraryRequestKey requestKey)
        {
            if (m_IsDisposed)
            {
                return false;
            }

            try
            {
                string md5Key = requestKey.MD5;
                string filePath = m_AddressManager.GetCacheFilePathFromMD5(md5Key);

                // The file path is always derived from the MD5 key here, not taken from the
                // record's FilePath.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                lock (m_RecordsLock)
                {
                    m_RecordsContainer.Records.Remove(md5Key);
                }

                // Removing a key that has no file or record still returns true.
                await SaveRecordsAsync();
                DLogger.Log(this, $"REMOVED '{requestKey}'");
                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Error removing cached entry for {requestKey}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets all cache records for cleanup operations.
        /// </summary>
        /// <returns>Collection of all cache records.</returns>
        public async Task<List<CacheRecord>> GetAllRecordsAsync()
        {
            if (m_IsDisposed)
            {
                return new List<CacheRecord>();
            }

            try
            {
                await Task.CompletedTask; // For consistency with async pattern
                lock (m_RecordsLock)
                {
                    // A copied list is returned, but the CacheRecord objects are the live ones, so
                    // callers who change them change the cache state.
                    return new List<CacheRecord>(m_RecordsContainer.Records.Values);
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Error getting all records: {ex.Message}");
                return new List<CacheRecord>();
            }
        }

        /// <summary>
        /// Gets a snapshot of all valid cached entries with statistics.
        /// </summary>
        /// <returns>Dictionary of address to statistics info about cached entries.</returns>
        public Dictionary<string, string> GetCacheEntries()
        {
            lock (m_RecordsLock)
            {
                Dictionary<string, string> snapshot = new Dictionary<string, string>();
                // Only valid records with an address are listed, and later records with the same
                // OriginalAddress overwrite earlier ones. Sizes are in KiB: 2048 bytes shows as
                // "2.0KB".
                foreach (CacheRecord record in m_RecordsContainer.Records.Values.Where(r => r.IsValid))
                {
                    if (!string.IsNullOrEmpty(record.OriginalAddress))
                    {
                        double sizeKB = record.SizeBytes / 1024d;
                        TimeSpan age = record.Age;
                        snapshot[record.OriginalAddress] = $"{sizeKB:F1}KB, {age.TotalHours:F1}h old, {record.AccessCount} hits";
                    }
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Cleans up expired entries.
        /// </summary>
        private async Task CleanupExpiredEntriesAsync()
        {
            if (m_IsDisposed)
            {
                return;
            }

            try
            {
                var expiredKeys = new List<string>();

                // Expired keys are gathered under the lock but deleted outside it, so file I/O
                // does not block lookups. A key stored again between the two steps is still
                // removed.
                lock (m_RecordsLock)
                {
                    foreach (KeyValuePair<string, CacheRecord> pair in m_RecordsContainer.Records)
                    {
                        if (!pair.Value.IsValid)
                        {
                            expiredKeys.Add(pair.Key);
                        }
                    }
                }

                // Remove expired entries
                foreach (string key in expiredKeys)
                {
                    // Files are found by the MD5 path, so records with an empty FilePath, such as
                    // meta records, just lose their record.
                    string filePath = m_AddressManager.GetCacheFilePathFromMD5(key);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    lock (m_RecordsLock)
                    {
                        m_RecordsContainer.Records.Remove(key);
                    }
                }

                if (expiredKeys.Count > 0)
                {
                    await SaveRecordsAsync();
                    DLogger.Log(this, $"Cleaned up {expiredKeys.Count} expired cache entries");
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Error during cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears all cached data and deletes all files in the cache folder.
        /// </summary>
        public async Task ClearAllAsync()
        {
            if (m_IsDisposed)
            {
                return;
            }

            bool rootSemaphoreAcquired = false;
            bool storeSemaphoreAcquired = false;

            try
            {
                // Acquire global root semaphore
                await m_RootSemaphore.WaitAsync().ConfigureAwait(false);
                rootSemaphoreAcquired = true;

                await m_StoreSemaphore.WaitAsync().ConfigureAwait(false);
                storeSemaphoreAcquired = true;

                string root = m_AddressManager.CacheRoot;
                int fileCount = 0;

                // Delete all files in the cache folder (but not the folder itself)
                if (Directory.Exists(root))
                {
                    try
                    {
                        // The count includes files in subfolders and is taken before deleting, so
                        // the logged number is approximate and stays 0 if counting fails.
                        fileCount = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length;
                    }
                    catch
                    {
                        // Ignore count errors
                    }

                    // Delete all files
                    foreach (string filePath in Directory.GetFiles(root))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch
                        {
                            // Ignore individual file deletion errors
                        }
                    }

                    // Delete all subdirectories
                    foreach (string dirPath in Directory.GetDirectories(root))
                    {
                        try
                        {
                            Directory.Delete(dirPath, true);
                        }
                        catch
                        {
                            // Ignore individual directory deletion errors
                        }
                    }
                }
                else
                {
                    // Ensure cache directory exists if it doesn't
                    m_AddressManager.EnsureCacheDirectoryExists();
                }

                // Clear the records container
                lock (m_RecordsLock)
                {
                    // Metadata is kept, so the user and server context survive a wipe unless the
                    // caller updates it.
                    m_RecordsContainer.Records.Clear();
                }

                await SaveRecordsAsync();
                DLogger.Log(this, $"Cleared entire cache folder at: {root} (deleted ~{fileCount} files)");
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"Error clearing all cache: {ex.Message}");
            }
            finally
            {
                if (storeSemaphoreAcquired)
                    m_StoreSemaphore.Release();
                if (rootSemaphoreAcquired)
                    m_RootSemaphore.Release();
            }
        }

        /// <summary>
        /// Gets cache statistics.
        /// </summary>
        /// <returns>Statistics about the cache.</returns>
        public async Task<CacheStatistics> GetStatisticsAsync()
        {
            if (m_IsDisposed)
            {
                return new CacheStatistics();
            }

            try
            {
                await Task.CompletedTask; // For consistency with async pattern
                var stats = new CacheStatistics();

                lock (m_RecordsLock)
                {
                    stats.TotalDiskEntries = m_RecordsContainer.Records.Count;
                    stats.TotalDiskUsage = m_RecordsContainer.Records.Values.Sum(r => r.SizeBytes);
                }

                return stats;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"Error getting statistics: {ex.Message}");
                return new CacheStatistics();
            }
        }

        /// <summary>
        /// Disposes the cache manager.
        /// </summary>
        public void Dispose()
        {
            if (m_IsDisposed)
            {
                return;
            }

            // The flag is set first, so public calls made during or after dispose return early.
            // The shared root semaphore is left alone on purpose.
            m_IsDisposed = true;

            // NOTE: We do NOT release m_RootSemaphore here because it's shared globally
            // across all DiskCacheManager instances. Releasing it would break other instances.

            // Save records before disposing
            try
            {
                // The final save gets at most one second. After that the save semaphore is
                // disposed even if the save is still running.
                SaveRecordsAsync().Wait(1000);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"Error saving records during dispose: {ex.Message}");
            }

            // Cleanup semaphore
            try { m_SaveSemaphore?.Dispose(); }
            catch (Exception ex) { DLogger.LogWarning(this, $"Error disposing m_SaveSemaphore: {ex.Message}"); }

            try { m_StoreSemaphore?.Dispose(); }
            catch (Exception ex) { DLogger.LogWarning(this, $"Error disposing m_StoreSemaphore: {ex.Message}"); }

            DLogger.Log(this, "Disposed");
        }
    }
}
