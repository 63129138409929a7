/*
 * Holds the data shapes used to track visual-asset loading per catalog and the loaded manifests of
 * a project. A VisualAssetInfo moves from pending to requested to loaded or failed through its
 * Mark methods, and ShouldLoad picks only entries that are in none of those states.
 * ProjectManifestData bundles an asset manifest, a folder manifest and a VisualAssets list, plus a
 * path-to-version index. That index is filled only by RebuildAssetVersionIndex, so it must be
 * called again after AssetManifest is assigned or replaced before GetAssetVersion can see the new
 * versions. The two EventArgs classes carry the outcome of one visual-asset load and of one batch
 * of catalog headers.
 */
using System;
using System.Collections.Generic;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public class VisualAssetInfo
    {
        public string AssetPath { get; set; }
        public string CatalogUid { get; set; }
        public VisualAssetType Type { get; set; }
        public RequestPriority Priority { get; set; }
        public bool IsVisible { get; set; }
        public int LoadOrder { get; set; }
        public long EstimatedSize { get; set; }
        public bool IsRequested { get; set; }
        public bool IsLoaded { get; set; }
        public DateTime RequestedAt { get; set; }
        public DateTime? LoadedAt { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Both path and catalog UID are required and a null throws; LoadOrder starts at the
        /// largest int value and EstimatedSize at 0 until a caller sets them.
        /// </summary>
        public VisualAssetInfo(string assetPath, string catalogUid, VisualAssetType type = VisualAssetType.Unknown)
        {
            AssetPath = assetPath ?? throw new ArgumentNullException(nameof(assetPath));
            CatalogUid = catalogUid ?? throw new ArgumentNullException(nameof(catalogUid));
            Type = type;
            Priority = RequestPriority.Medium;
            IsVisible = false;
            LoadOrder = int.MaxValue;
            EstimatedSize = 0;
            IsRequested = false;
            IsLoaded = false;
        }

        /// <summary>
        /// RequestedAt is local time from DateTime.Now, the same clock MarkLoaded uses for
        /// LoadedAt.
        /// </summary>
        public void MarkRequested()
        {
            IsRequested = true;
            RequestedAt = DateTime.Now;
        }

        /// <summary>
        /// Clearing ErrorMessage here means an asset that failed earlier and then loads no longer
        /// reports the old error.
        /// </summary>
        public void MarkLoaded()
        {
            IsLoaded = true;
            LoadedAt = DateTime.Now;
            ErrorMessage = null;
        }

        /// <summary>
        /// IsRequested is left as it was, and a non-empty message makes ShouldLoad false until
        /// ErrorMessage is cleared; a null or empty message records no failure for ShouldLoad.
        /// </summary>
        public void MarkFailed(string errorMessage)
        {
            IsLoaded = false;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Catalog "c1" and path "img/a.png" give "c1:img/a.png".
        /// </summary>
        public string GetUniqueId()
        {
            return CatalogUid + ":" + AssetPath;
        }

        public bool ShouldLoad()
        {
            // True only for an entry never requested, not loaded and with no error; a failed entry
            // is not picked again by GetVisualAssetsToLoad.
            return !IsLoaded && !IsRequested && string.IsNullOrEmpty(ErrorMessage);
        }

        public override string ToString()
        {
            // Error state is not shown: a failed entry reads "Requested" if it was requested and
            // "Pending" otherwise.
            string status = IsLoaded ? "Loaded" : IsRequested ? "Requested" : "Pending";
            return $"VisualAsset[{Type}] {AssetPath} - {status} (Priority: {Priority}, Visible: {IsVisible})";
        }
    }

    public class ProjectManifestData
    {
        public string CatalogUid { get; set; }
        public string CatalogType { get; set; }
        public CatalogManifest AssetManifest { get; set; }
        public LibraryFolderManifest FolderManifest { get; set; }
        public DateTime LoadedAt { get; set; }
        public List<VisualAssetInfo> VisualAssets { get; set; } = new();

        /// <summary>
        /// LoadedAt is stamped when this object is built, not when its manifests are assigned.
        /// </summary>
        public ProjectManifestData(string catalogUid, string catalogType)
        {
            CatalogUid = catalogUid ?? throw new ArgumentNullException(nameof(catalogUid));
            CatalogType = catalogType ?? throw new ArgumentNullException(nameof(catalogType));
            LoadedAt = DateTime.Now;
        }

        public List<VisualAssetInfo> GetVisualAssetsByType(VisualAssetType type)
        {
            // FindAll returns a new list, so changing it does not change VisualAssets.
            return VisualAssets.FindAll(v => v.Type == type);
        }

        public List<VisualAssetInfo> GetVisibleVisualAssets()
        {
            return VisualAssets.FindAll(v => v.IsVisible);
        }

        public List<VisualAssetInfo> GetVisualAssetsToLoad()
        {
            return VisualAssets.FindAll(v => v.ShouldLoad());
        }

        // Asset version index, keyed case-insensitively by asset path.
        private Dictionary<string, int> m_AssetVersionByPath;

        /// <summary>
        /// A null AssetManifest drops the index, after which GetAssetVersion returns 0 for every
        /// path.
        /// </summary>
        public void RebuildAssetVersionIndex()
        {
            if (AssetManifest == null)
            {
                m_AssetVersionByPath = null;
                return;
            }

            // Capacity is the combined count of both lists, treating a null list as empty.
            int capacity = (AssetManifest.OwnAssets?.Count ?? 0) + (AssetManifest.ReferencedAssets?.Count ?? 0);
            m_AssetVersionByPath = new Dictionary<string, int>(capacity, StringComparer.OrdinalIgnoreCase);
            if (AssetManifest.OwnAssets != null)
                foreach (var item in AssetManifest.OwnAssets)
                    if (!string.IsNullOrEmpty(item.AssetPath))
                        m_AssetVersionByPath[item.AssetPath] = item.Version;
            // Referenced assets are written after own assets, so for a path in both lists the
            // referenced entry's version wins; paths differing only in case share one entry.
            if (AssetManifest.ReferencedAssets != null)
                foreach (var item in AssetManifest.ReferencedAssets)
                    if (!string.IsNullOrEmpty(item.AssetPath))
                        m_AssetVersionByPath[item.AssetPath] = item.Version;
        }

        /// <summary>
        /// Returns 0 for a null or empty path, an unknown path or a missing index, so a stored
        /// version of 0 cannot be told apart from "not found".
        /// </summary>
        public int GetAssetVersion(string assetPath)
        {
            if (m_AssetVersionByPath != null && !string.IsNullOrEmpty(assetPath) &&
                m_AssetVersionByPath.TryGetValue(assetPath, out int version))
                return version;
            return 0;
        }

        public bool IsValid => AssetManifest != null && FolderManifest != null;

        public override string ToString()
        {
            // The asset count covers OwnAssets only, not ReferencedAssets.
            return $"ProjectManifest[{CatalogUid}] Assets: {AssetManifest?.OwnAssets?.Count ?? 0}, Folders: {FolderManifest?.folders?.Count ?? 0}, Visual: {VisualAssets.Count}";
        }
    }

    public class VisualAssetLoadedEventArgs : EventArgs
    {
        public VisualAssetInfo AssetInfo { get; }
        public byte[] ImageData { get; }
        public bool Success { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// An empty array counts as failure just like null and gets the "No image data received"
        /// message.
        /// </summary>
        public VisualAssetLoadedEventArgs(VisualAssetInfo assetInfo, byte[] imageData)
        {
            AssetInfo = assetInfo ?? throw new ArgumentNullException(nameof(assetInfo));
            ImageData = imageData;
            Success = imageData != null && imageData.Length > 0;
            ErrorMessage = Success ? null : "No image data received";
        }

        /// <summary>
        /// A null message becomes "Unknown error", so a failed result always carries some text.
        /// </summary>
        public VisualAssetLoadedEventArgs(VisualAssetInfo assetInfo, string errorMessage)
        {
            AssetInfo = assetInfo ?? throw new ArgumentNullException(nameof(assetInfo));
            ImageData = null;
            Success = false;
            ErrorMessage = errorMessage ?? "Unknown error";
        }
    }

    public class CatalogBatchLoadedEventArgs : EventArgs
    {
        public List<CatalogHeaderInfo> CatalogBatch { get; }
        public int BatchNumber { get; }
        public int TotalBatches { get; }
        public bool IsComplete { get; }

        /// <summary>
        /// Only the batch list is checked; the batch numbers and completion flag are stored as
        /// given.
        /// </summary>
        public CatalogBatchLoadedEventArgs(List<CatalogHeaderInfo> catalogBatch, int batchNumber, int totalBatches, bool isComplete)
        {
            CatalogBatch = catalogBatch ?? throw new ArgumentNullException(nameof(catalogBatch));
            BatchNumber = batchNumber;
            TotalBatches = totalBatches;
            IsComplete = isComplete;
        }
    }
}
