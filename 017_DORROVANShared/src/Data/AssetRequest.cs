using DORROVAN.Shared.Data.Cache;
using System.Threading;
namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Unified asset request supporting both Core and Library assets
    /// </summary>
    public class AssetRequest
    {
        /// <summary>
        /// Asset scope for universal scoping system
        /// </summary>
        public RequestType RequestType { get; set; }
        
        /// <summary>
        /// Catalog UID
        /// </summary>
        public string CatalogUid { get; set; }
        
        /// <summary>
        /// Asset path
        /// </summary>
        public string AssetPath { get; set; }
        
        /// <summary>
        /// Request priority (High = visible on screen, Low = preloading)
        /// </summary>
        public RequestPriority Priority { get; set; }
        
        /// <summary>
        /// Time when request was made
        /// </summary>
        public System.DateTime RequestTime { get; set; }
        
        /// <summary>
        /// Internal cache key (for deduplication between clients and server)
        /// </summary>
        public LibraryRequestKey? InternalKey { get; set; }

        /// <summary>
        /// Per-request cancellation token source (for individual request cancellation)
        /// </summary>
        public CancellationTokenSource Cts { get; set; }

        /// <summary>
        /// Get string representation for debugging
        /// </summary>
        public override string ToString()
        {
            // Priority, time and key are left out, so two requests for the same asset print
            // identically.
            return $"{RequestType}:{CatalogUid}:{AssetPath}";
        }
    }
}
