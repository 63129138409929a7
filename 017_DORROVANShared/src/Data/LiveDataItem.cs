using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Base class for a unit of live-updating catalog data: a manifest, a thumbnail,
    /// a resolved asset bundle, etc. A LiveDataItem exists per (catalog, type, key)
    /// and holds one or more subscriptions into the shared manager. Subclasses
    /// acquire their subscriptions in the constructor (so current cached values are
    /// populated synchronously before the first OnChanged fires) and expose
    /// strongly-typed update callbacks that set local fields and call
    /// <see cref="NotifyChanged"/>.
    ///
    /// UI code uses a concrete subclass as a tooltip's Payload; the tooltip pulls
    /// fields in its populate callback and self-refreshes on OnChanged. This pattern
    /// generalises beyond tooltips: any UI that wants to observe catalog data can
    /// subscribe without knowing about the underlying LibraryDataManager request flow.
    /// </summary>
    public abstract class LiveDataItem : IDisposable
    {
        private readonly CatalogService _catalogService;
        /// <summary>
        /// Tracks every nonzero subscription handle so Dispose can cancel each one.
        /// </summary>
        private readonly List<long> _handles = new List<long>();
        private bool _disposed;

        public string Uid { get; }

        protected LiveDataItem(string uid, CatalogService catalogService)
        {
            Uid = uid ?? throw new ArgumentNullException("uid");
            _catalogService = catalogService ?? throw new ArgumentNullException("catalogService");
        }

        protected CatalogService CatalogService { get { return _catalogService; } }

        protected ILibraryDataManager GetDataManager()
        {
            return _catalogService.GetLibraryDataManager();
        }

        protected long SubscribeFolderManifest(string requestId, string catalogUid,
            System.Action<string, LibraryFolderManifest, bool, string> callback,
            RequestPriority priority = RequestPriority.Medium)
        {
            var reg = _catalogService.RequestFolderManifest(requestId, catalogUid, callback, priority);
            // Unlike the byte and asset helpers, this one does not check for a missing service
            // result; a zero handle is simply not tracked.
            TrackHandle(reg.Item2);
            return reg.Item2;
        }

        protected long SubscribeBytes(string requestId, string catalogUid, string path,
            BytesRequestCallback callback,
            RequestPriority priority = RequestPriority.Medium)
        {
            var dm = GetDataManager();
            // A missing data manager gives handle 0, which CancelSubscription and Dispose treat as
            // no subscription.
            if (dm == null) return 0;
            return TrackHandle(dm.RequestBytes(requestId, catalogUid, path, callback, priority).Item2);
        }

        protected long SubscribeAsset(string requestId, Cache.RequestType requestType, string catalogUid, string assetPath,
            AssetRequestCallback callback,
            RequestPriority priority = RequestPriority.Medium)
        {
            var dm = GetDataManager();
            if (dm == null) return 0;
            return TrackHandle(dm.RequestAsset(requestId, requestType, catalogUid, assetPath, callback, priority).Item2);
        }

        /// <summary>
        /// Cancel a handle returned by one of the subscribe helpers and clear the
        /// caller's copy. No-op for 0.
        /// </summary>
        protected void CancelSubscription(ref long handle)
        {
            if (handle == 0) return;
            var dm = GetDataManager();
            if (dm != null)
            {
                // Cancellation errors are swallowed so that one failing handle cannot stop the
                // rest of the cleanup.
                try { dm.CancelRequest(handle); } catch { }
            }
            _handles.Remove(handle);
            handle = 0;
        }

        private long TrackHandle(long handle)
        {
            if (handle != 0) _handles.Add(handle);
            return handle;
        }

        protected void NotifyChanged()
        {
            // After Dispose, late callbacks raise no events.
            if (_disposed) return;
            OnChanged?.Invoke(Uid);
        }

        public event Action<string> OnChanged;

        protected bool IsDisposed { get { return _disposed; } }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before the handles are cancelled, so callbacks that run during cancellation see
            // IsDisposed and skip their updates.
            _disposed = true;

            var dm = GetDataManager();
            if (dm != null)
            {
                foreach (var h in _handles)
                {
                    if (h != 0)
                    {
                        try { dm.CancelRequest(h); } catch { }
                    }
                }
            }
            _handles.Clear();
            // Clearing subscribers lets observers be collected even if callers keep this item.
            OnChanged = null;
            // Runs after the handles are cancelled and the events are cleared; overrides must not
            // subscribe again.
            OnDispose();
        }

        protected virtual void OnDispose() { }
    }
}
