using System;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Live-updating catalog component. Holds one subscription for the component's
    /// manifest (the folder envelope at the asset path), and when
    /// that resolves to a card that declares a preselected thumbnail, a second
    /// subscription for the thumbnail bytes. Each acquire goes through the
    /// manager's dedup, so an in-library card and a tooltip over the same path
    /// share the underlying fetch.
    /// </summary>
    public class LiveComponentItem : LiveDataItem
    {
        /// <summary>
        /// Keep no thumbnail unless a manifest resolves one; each new manifest decides again.
        /// </summary>
        private readonly string _catalogUid;
        private readonly string _assetPath;
        private long _envelopeHandle;
        private long _thumbnailHandle;
        private string _currentThumbnailPath;

        public byte[] ThumbnailBytes { get; private set; }
        public string AssetPath { get { return _assetPath; } }

        public LiveComponentItem(string catalogUid, string assetPath, CatalogService catalogService)
            : base(assetPath, catalogService)
        {
            _catalogUid = catalogUid ?? throw new ArgumentNullException("catalogUid");
            _assetPath = assetPath ?? throw new ArgumentNullException("assetPath");

            // Subscribed in the constructor so any cached manifest is in place before the first
            // OnChanged. A zero handle means no data manager is available.
            _envelopeHandle = SubscribeBytes(
                "live-comp-env-" + assetPath,
                catalogUid,
                assetPath,
                OnEnvelopeReceived,
                RequestPriority.Low);
        }

        private void OnEnvelopeReceived(string requestId, string catalogUid, string path,
            byte[] data, bool success, string error)
        {
            if (IsDisposed || !success || data == null || data.Length == 0) return;

            string json;
            try { json = System.Text.Encoding.UTF8.GetString(data); }
            catch { return; }

            // _assetPath selects the fallbacks: image and symbol envelopes fall back to their
            // original asset, card templates to their thumbnail asset.
            var thumb = LibraryThumbnailResolver.ResolveThumbnailPathFromEnvelope(json, _assetPath);
            if (string.IsNullOrEmpty(thumb))
            {
                // Notifies only when the value actually changes, so repeated empty manifests raise
                // no event.
                if (ThumbnailBytes != null)
                {
                    ThumbnailBytes = null;
                    NotifyChanged();
                }
                return;
            }

            // Resubscribes only when the path changes; an unchanged path keeps the current
            // subscription and bytes.
            if (thumb != _currentThumbnailPath)
            {
                // The old subscription is cancelled first so a late result from the previous path
                // cannot overwrite the new one.
                CancelSubscription(ref _thumbnailHandle);
                _currentThumbnailPath = thumb;
                _thumbnailHandle = SubscribeBytes(
                    "live-comp-thumb-" + _assetPath,
                    _catalogUid,
                    thumb,
                    OnThumbnailReceived,
                    RequestPriority.Low);
            }
        }

        private void OnThumbnailReceived(string requestId, string catalogUid, string path,
            byte[] data, bool success, string error)
        {
            if (IsDisposed) return;
            if (!success || data == null || data.Length == 0)
            {
                // A failed or empty fetch clears any earlier bytes rather than keeping a stale
                // picture.
                if (ThumbnailBytes != null)
                {
                    ThumbnailBytes = null;
                    NotifyChanged();
                }
                return;
            }

            ThumbnailBytes = data;
            NotifyChanged();
        }
    }
}
