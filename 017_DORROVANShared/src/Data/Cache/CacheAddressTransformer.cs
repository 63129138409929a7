using System;

namespace DORROVAN.Shared.Data.Cache
{
    /// <summary>
    /// Transforms between request types/data and semantic addresses.
    /// </summary>
    public static class CacheAddressTransformer
    {
        /// <summary>
        /// Transforms a request into a semantic address.
        /// </summary>
        /// <param name="requestType">Type of request being made</param>
        /// <param name="catalogUid">Catalog identifier (for asset requests)</param>
        /// <param name="assetPath">Asset path (for asset requests)</param>
        /// <returns>Semantic address string</returns>
        public static string ToAddress(RequestType requestType, string catalogUid, string assetPath)
        {
            switch (requestType)
            {
                case RequestType.CatalogHeaders:
                    // Truly global, never changes
                    return "CATALOG_HEADERS";
                    
                case RequestType.AssetManifest:
                    // Per catalog manifest uses ONLY catalogUid
                    return $"{catalogUid}:manifest.json";
                    
                case RequestType.FolderManifest:
                    // Per folder uses catalogUid + folder path
                    return $"{catalogUid}:{assetPath ?? "_folders.json"}";
                    
                // Thumbnail addresses parse back to Thumbnail only when the path ends in
                // ".thumbnail".
                case RequestType.Thumbnail:
                    // Per catalog + relative path (relative paths allow moving to other catalogs)
                    return $"{catalogUid}:{assetPath}";
                    
                case RequestType.RawBytes:
                    // Per catalog + relative path
                    return $"{catalogUid}:{assetPath}";
                    
                default:
                    return $"{catalogUid}:{assetPath}";
            }
        }
        
        /// <summary>
        /// Transforms a semantic address into a request type and parameters.
        /// </summary>
        /// <param name="address">Semantic address</param>
        /// <param name="requestType">Output request type</param>
        /// <param name="catalogUid">Extracted catalog UID (if applicable)</param>
        /// <param name="assetPath">Extracted asset path (if applicable)</param>
        /// <returns>True if address parsed successfully</returns>
        public static bool TryParseAddress(string address, out RequestType requestType, out string catalogUid, out string assetPath)
        {
            requestType = RequestType.RawBytes;
            catalogUid = "";
            assetPath = "";
            
            if (string.IsNullOrEmpty(address))
                return false;
            
            try
            {
                // Global catalog headers
                if (address == "CATALOG_HEADERS")
                {
                    requestType = RequestType.CatalogHeaders;
                    catalogUid = "";
                    assetPath = "";
                    return true;
                }
                
                // Parse prefix:suffix format
                var colonIndex = address.IndexOf(':');
                if (colonIndex == -1)
                {
                    return false;
                }
                
                catalogUid = address.Substring(0, colonIndex);
                assetPath = address.Substring(colonIndex + 1);
                
                // Determine request type based on suffix
                if (assetPath == "manifest.json")
                {
                    requestType = RequestType.AssetManifest;
                }
                else if (assetPath == "_folders.json")
                {
                    requestType = RequestType.FolderManifest;
                }
                else if (assetPath.EndsWith(".thumbnail"))
                {
                    requestType = RequestType.Thumbnail;
                }
                else
                {
                    requestType = RequestType.RawBytes;
                }
                
                return true;
            }
            catch
            {
                // Any exception returns false, and out values already set stay as they were.
                return false;
            }
        }
    }
}
