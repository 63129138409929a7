namespace DORROVAN.Shared.Data
{
    // Resolves an asset's library version stamp: the last-modified time of its file in the library.
    // With no library manager the result is 0 (no signal).
    public static class AssetStampResolver
    {
        /// <summary>
        /// Returns 0 for a null manager or an empty key. If no versioned file is found, the
        /// envelope path itself is looked up.
        /// </summary>
        public static long Resolve(ILibraryDataManager ldm, string fallbackProjectUid, string assetKey)
        {
            if (ldm == null || string.IsNullOrEmpty(assetKey)) return 0;

            var (catalog, rel) = SplitAssetKey(fallbackProjectUid, assetKey);
            var lookupPath = rel;
            if (rel.StartsWith("envelopes/", System.StringComparison.OrdinalIgnoreCase))
            {
                // An envelope GUID resolves to its versioned asset file (assets/<guid>/original.*), whose time is
                // the stamp.
                var inner = rel.Substring("envelopes/".Length);
                var dot = inner.IndexOf('.');
                // A dot at index 0 means the GUID is empty, so no versioned lookup is tried.
                if (dot > 0)
                {
                    var guid = inner[..dot];
                    var assetsFolder = "assets/" + guid + "/";
                    var versionedPath = ldm.FindAssetPathStartingWith(catalog, assetsFolder + "original.");
                    if (!string.IsNullOrEmpty(versionedPath)) lookupPath = versionedPath;
                }
            }

            return ldm.GetAssetLastModified(catalog, lookupPath);
        }

        /// <summary>
        /// A key with no slash, written as "catalog-rel", is first rewritten to "catalog/rel". A
        /// dash at either end leaves the key as it is.
        /// </summary>
        public static (string catalog, string rel) SplitAssetKey(string fallbackCatalogUid, string assetKey)
        {
            var key = assetKey;
            if (!assetKey.Contains("/"))
            {
                var dash = assetKey.IndexOf('-');
                if (dash > 0 && dash < assetKey.Length - 1) key = assetKey.Substring(0, dash) + "/" + assetKey.Substring(dash + 1);
            }
            var catalogUid = fallbackCatalogUid;
            var rel = key;
            var slash = key.IndexOf('/');
            // A key with no catalog prefix, or one starting with "/", keeps the fallback catalog
            // and uses the whole key as the path.
            if (slash > 0)
            {
                catalogUid = key.Substring(0, slash);
                rel = key.Substring(slash + 1);
            }
            return (catalogUid, rel);
        }
    }
}
