/*
 * Holds one asset-reference request: the asset path making the reference, the referenced catalog
 * type, uid and asset path, a locked version and an operation.
 */
namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// Request payload for catalogItems__catalogAssetRef table tool
    /// </summary>
    public class AssetReferenceRequest {
        public string AssetPath { get; set; } = "";

        public string RefCatalogType { get; set; } = "";

        public string RefCatalogUid { get; set; } = "";

        public string RefAssetPath { get; set; } = "";

        public int LockedRefVersion { get; set; }

        /// <summary>
        /// Defaults to "save" when the sender sets no operation.
        /// </summary>
        public string Operation { get; set; } = "save";
    }
}
