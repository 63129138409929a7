using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data.Cache
{
    /// <summary>
    /// Transforms semantic addresses to file paths using SHA-256 hashing and directory sharding.
    /// Provides consistent address-to-path mapping for all cached assets.
    /// </summary>
    public class CacheAddressManager
    {
        private readonly string m_CacheRoot;
        
        /// <summary>
        /// Initializes the address manager with the cache root directory.
        /// </summary>
        /// <param name="cacheRoot">Root directory for cache storage</param>
        public CacheAddressManager(string cacheRoot)
        {
            m_CacheRoot = cacheRoot;
            EnsureCacheDirectoryExists();
        }
        
        /// <summary>
        /// Generates a deterministic key from a semantic address.
        /// </summary>
        /// <param name="address">Semantic address (e.g., "CATALOG_HEADERS", "abc:texture.png")</param>
        /// <returns>32-character lowercase hex key (first 16 bytes of the SHA-256 hash)</returns>
        public string GetCacheKey(string address)
        {
            if (string.IsNullOrEmpty(address))
                throw new ArgumentException("Address cannot be null or empty", nameof(address));
            
            // Only the first 16 of the 32 hash bytes are kept, giving 32 hex characters.
            using (var sha256 = SHA256.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(address);
                var hashBytes = sha256.ComputeHash(inputBytes);
                return BitConverter.ToString(hashBytes, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }
        
        /// <summary>
        /// Converts a cache key to a shard folder path for file storage.
        /// Uses the first 3 characters of the key for directory sharding.
        /// </summary>
        /// <param name="md5Key">32-character cache key</param>
        /// <returns>Full path to cache file</returns>
        public string GetCacheFilePathFromMD5(string md5Key)
        {
            // Any string of three or more characters is accepted; the first three characters
            // become nested folders, 4096 leaves for hex keys.
            if (string.IsNullOrEmpty(md5Key) || md5Key.Length < 3)
                throw new ArgumentException("Invalid MD5 key", nameof(md5Key));
            
            // Shard into directories: cache/a/b/c/key
            var shard1 = md5Key.Substring(0, 1);
            var shard2 = md5Key.Substring(1, 1);
            var shard3 = md5Key.Substring(2, 1);
            
            return Path.Combine(m_CacheRoot, shard1, shard2, shard3, md5Key);
        }
        
        /// <summary>
        /// Gets the directory path for a given cache key (without filename).
        /// </summary>
        /// <param name="md5Key">32-character cache key</param>
        /// <returns>Directory path for the shard</returns>
        public string GetCacheDirectoryPath(string md5Key)
        {
            if (string.IsNullOrEmpty(md5Key) || md5Key.Length < 3)
                throw new ArgumentException("Invalid MD5 key", nameof(md5Key));
            
            var shard1 = md5Key.Substring(0, 1);
            var shard2 = md5Key.Substring(1, 1);
            var shard3 = md5Key.Substring(2, 1);
            
            return Path.Combine(m_CacheRoot, shard1, shard2, shard3);
        }
        
        /// <summary>
        /// Ensures the cache root directory exists.
        /// </summary>
        public void EnsureCacheDirectoryExists()
        {
            if (!Directory.Exists(m_CacheRoot))
            {
                Directory.CreateDirectory(m_CacheRoot);
                // Logged only when the root is created, not when it already exists.
                DLogger.Log(this, $"Created cache root directory: {m_CacheRoot}");
            }
        }
        
        /// <summary>
        /// Ensures the directory structure exists for a given cache key.
        /// </summary>
        /// <param name="md5Key">32-character cache key</param>
        public void EnsureDirectoryExists(string md5Key)
        {
            var directory = GetCacheDirectoryPath(md5Key);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
        
        /// <summary>
        /// Gets the temporary file path for downloading content.
        /// </summary>
        /// <param name="md5Key">32-character cache key</param>
        /// <returns>Temporary file path</returns>
        public string GetTempFilePath(string md5Key)
        {
            // Every key shares one temp folder, so two downloads of the same key use the same temp
            // file.
            var tempDir = Path.Combine(m_CacheRoot, "temp");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            return Path.Combine(tempDir, $"{md5Key}.tmp");
        }
        
        /// <summary>
        /// Moves a temporary file to its final cache location.
        /// </summary>
        /// <param name="md5Key">32-character cache key</param>
        public void MoveTempToCache(string md5Key)
        {
            var tempPath = GetTempFilePath(md5Key);
            var finalPath = GetCacheFilePathFromMD5(md5Key);
            
            // Ensure directory exists
            EnsureDirectoryExists(md5Key);
            
            // Replace any existing file with the temp file
            if (File.Exists(tempPath))
            {
                if (File.Exists(finalPath))
                {
                    // The old file is deleted first because File.Move without overwrite fails when
                    // the target exists; this leaves a short gap with no file.
                    File.Delete(finalPath);
                }
                File.Move(tempPath, finalPath);
            }
        }
        
        /// <summary>
        /// Gets the cache root directory path.
        /// </summary>
        public string CacheRoot => m_CacheRoot;
    }
}
