/*
 * Holds an entry count and byte total for a memory cache and formats the total for display.
 */
namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Memory-only cache statistics for diagnostics (no file system stats).
    /// </summary>
    [Serializable]
    public class MemoryCacheStatistics
    {
        public int TotalEntries { get; set; }
        public long TotalMemoryUsage { get; set; }

        /// <summary>
        /// Uses 1024-based steps with one decimal, e.g. 1536 gives "1.5 KB"; the separator follows
        /// the current culture.
        /// </summary>
        public string GetFormattedMemoryUsage()
        {
            if (TotalMemoryUsage < 1024) return $"{TotalMemoryUsage} B";
            if (TotalMemoryUsage < 1024 * 1024) return $"{TotalMemoryUsage / 1024.0:F1} KB";
            if (TotalMemoryUsage < 1024 * 1024 * 1024) return $"{TotalMemoryUsage / (1024.0 * 1024.0):F1} MB";
            return $"{TotalMemoryUsage / (1024.0 * 1024.0 * 1024.0):F1} GB";
        }
    }
}
