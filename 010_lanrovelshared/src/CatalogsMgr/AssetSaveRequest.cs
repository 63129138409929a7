namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// Request payload for catalogAssetsTable save/copy tool
    /// </summary>
    public class AssetSaveRequest {
        public string AssetPath { get; set; } = "";

        public int Version { get; set; }

        public string Operation { get; set; } = "allocate";

        /// <summary>
        /// These are static readonly rather than const, so they cannot be used as case labels in a
        /// switch.
        /// </summary>
        public static readonly int NoExpectedVersionCheck = 0;
        public static readonly int ExpectAssetNotExists = -1;

        /// <summary>
        /// The latest version the writer saw for this asset path: NoExpectedVersionCheck (0) for
        /// no check, ExpectAssetNotExists (-1) when the asset must not exist, &gt;0 when the
        /// latest version is expected to be exactly this value.
        /// </summary>
        public int ExpectedLatestVersion { get; set; } = NoExpectedVersionCheck;
    }
}
