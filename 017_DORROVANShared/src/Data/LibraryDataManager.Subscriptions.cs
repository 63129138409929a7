using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data 
{
    public partial class LibraryDataManager : ILibraryDataManager, IDisposable, IDiagnosticProvider
    {
        /// <summary>
        /// ASSET EXISTENCE CHECK. Tri-state answer to "does this asset exist in the project?":
        ///   true  — cached as bytes in memory, listed in the asset manifest, or present in the disk-cache index;
        ///   false — tombstoned, or found in none of those;
        ///   null  — UNKNOWN (invalid arguments or asset manifest unavailable) — caller should proceed normally.
        /// Lets callers check existence WITHOUT subscribing content requests.
        /// </summary>
        public async System.Threading.Tasks.Task<bool?> AssetExistsAsync(string catalogUid, string path)
        {
            // Null or empty arguments give null rather than false, so callers proceed as if
            // existence were unknown.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(path))
                return null;

            // 1) Bytes already in the memory cache mean the asset exists; a tombstone means it is absent.
            var internalKey = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, path);
            object tombData;
            // Only a byte[] entry counts as proof of existence; any other object stored under the
            // RawBytes address falls through to the tombstone and manifest checks.
            if (TryGetCachedData(internalKey, out tombData) && tombData is byte[])
                return true;
            // Checked after the memory cache, so bytes still held in memory win over a tombstone
            // for the same path.
            if (IsTombstoned(catalogUid, path))
                return false;

            // 2) Asset manifest — reuse an already-loaded one; otherwise load it now.
            CatalogManifest manifest = null;
            // Only the lookup runs under m_StateLock; the manifest load below is awaited outside
            // the lock, so two concurrent callers may both load it.
            lock (m_StateLock)
            {
                ProjectManifestData pm;
                if (m_LoadedManifests.TryGetValue(catalogUid, out pm))
                    manifest = pm?.AssetManifest;
            }
            if (manifest == null)
            {
                try
                {
                    // Catalog type comes from the headers cache, falling back to "gameproject".
                    var catalogType = GetCatalogTypeFromHeaders(catalogUid) ?? "gameproject";
                    // Any exception here leaves manifest null, which turns into a null (unknown)
                    // result rather than false.
                    manifest = await LoadAssetManifestInternal(catalogUid, catalogType);
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[LibraryDataManager] AssetExistsAsync: could not load asset manifest for {catalogUid} — treating existence as unknown. {ex.Message}");
                }
            }

            // A loaded manifest with no OwnAssets list is treated the same as an unavailable
            // manifest: unknown, not absent.
            if (manifest?.OwnAssets == null)
                return null;

            // Case-insensitive path comparison against the manifest's own assets.
            if (manifest.OwnAssets.Exists(a => string.Equals(a.AssetPath, path, StringComparison.OrdinalIgnoreCase)))
                return true;

            // 3) Real disk-cache record (metadata index) — the manifest may just be missing the entry.
            CacheRecord rec;
            // Reached only when a manifest exists, so a disk record alone never answers true while
            // the manifest is unavailable.
            if (m_DiskCacheManager != null && m_DiskCacheManager.TryGetRecord(internalKey, out rec))
                return true;

            // 4) Nothing said yes — true absence. Nothing is cached for this answer.
            return false;
        }
        
        /// <summary>
        /// Cancel a subscription by handle. The underlying request is cancelled only when no other
        /// subscribers remain for the same asset.
        /// </summary>
        public void CancelRequest(long handle)
        {
            CancellationTokenSource ctsToCancel = null;
            
            lock (m_CallbackLock)
            {
                if (m_Subscriptions.TryGetValue(handle, out var sub))
                {
                    // Get cacheAddress for active subscription tracking
                    string cacheAddress = GetCacheAddress(sub.key.Type, sub.key.CatalogUid, sub.key.AssetPath);
                    
                    // Remove from active address tracking
                    RemoveActiveSubscription(cacheAddress, sub.requestId);

                    // Tombstone the subscription BEFORE removing so the next fire-with-zero-subs
                    // can name *this* handle as one of the recent cancellers.
                    RecordCancelledSubscriptionLocked(handle, sub);

                    // Remove from subscription tracking
                    UnindexSubscription(handle, sub.key.CatalogUid, sub.key.AssetPath);
                    // Removed after UnindexSubscription so the reverse index and m_Subscriptions
                    // stay in lockstep under m_CallbackLock.
                    m_Subscriptions.Remove(handle);
                    
                    // Grab CTS for cancellation outside lock
                    var assetPathKey = (sub.key.CatalogUid ?? "", sub.key.AssetPath ?? "");
                    // Read after this handle was unindexed, so the count reflects only the
                    // remaining subscribers for this catalog and path.
                    bool hasOtherSubscribers = m_SubscriptionsByAsset.TryGetValue(assetPathKey, out var list)
                                               && list.Count > 0;
                    if (!hasOtherSubscribers && m_ActiveRequests.TryGetValue(sub.key, out var request)
                        && request.Cts != null && !request.Cts.IsCancellationRequested)
                    {
                        // The CTS is kept and cancelled after the lock is released; if it was
                        // already cancelled or cleared to null, nothing more is done.
                        ctsToCancel = request.Cts;
                    }
                }
                // A missing handle is normal during concurrent unsubscription
            }
            
            // Cancel outside lock to prevent deadlock
            if (ctsToCancel != null)
            {
                try
                {
                    // A CTS disposed concurrently by DisposeAssetRequestCts throws
                    // ObjectDisposedException here, which is ignored.
                    ctsToCancel.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // CTS was already disposed by another thread, this is safe to ignore
                }
            }
        }
        
        /// <summary>
        /// Record this cancellation. Caller must hold <see cref="m_CallbackLock"/>.
        /// Bounded at 5 per asset key; the oldest entry is dropped first.
        /// </summary>
        private void RecordCancelledSubscriptionLocked(long handle, (LibraryRequestKey key, string requestId, AssetRequestCallback callback, string sourceFile, int sourceLine) sub)
        {
            // The null-to-empty mapping must match IndexSubscription and
            // BuildRecentCancellersReportLocked, or lookups would miss.
            var assetPathKey = (sub.key.CatalogUid ?? "", sub.key.AssetPath ?? "");
            if (!m_RecentlyCancelledSubs.TryGetValue(assetPathKey, out var lst))
            {
                lst = new List<CancelledSubscriptionInfo>(capacity: 5);
                m_RecentlyCancelledSubs[assetPathKey] = lst;
            }
            lst.Add(new CancelledSubscriptionInfo(handle, sub.requestId, sub.sourceFile, sub.sourceLine, DateTime.UtcNow));
            // Keeps at most 5 entries per asset; adding a sixth drops the oldest, e.g.
            // cancellations A..F leave B..F.
            if (lst.Count > 5)
            {
                lst.RemoveAt(0);
            }
        }

        /// <summary>
        /// Caller must hold <see cref="m_CallbackLock"/>.
        /// Best-effort hint string used by the "no live subscribers" warn line.
        /// </summary>
        private string BuildRecentCancellersReportLocked(string catalogUid, string assetPath)
        {
            var assetPathKey = (catalogUid ?? "", assetPath ?? "");
            if (!m_RecentlyCancelledSubs.TryGetValue(assetPathKey, out var lst) || lst.Count == 0)
                return "(none — request fired but nobody ever subscribed)";

            var nowUtc = DateTime.UtcNow;
            var leaves = lst.Select(c =>
            {
                // Strips directories so only the file name is shown, e.g. "src/ui/Board.cs"
                // becomes "Board.cs".
                int idx = c.SourceFile.LastIndexOfAny(new char[] { '/', '\\' });
                string fileLeaf = idx >= 0 ? c.SourceFile.Substring(idx + 1) : c.SourceFile;
                // Age is truncated to whole milliseconds since the cancellation was recorded.
                long ageMs = (long)(nowUtc - c.CancelledAtUtc).TotalMilliseconds;
                return $"reqId={c.RequestId} from {fileLeaf}:{c.SourceLine} ({ageMs}ms ago)";
            });
            // Example output: "[2 cancelled] reqId=7 from Board.cs:40 (120ms ago); reqId=9 from
            // Tile.cs:12 (15ms ago)".
            return $"[{lst.Count} cancelled] {string.Join("; ", leaves)}";
        }

        /// <summary>
        /// Check if the internal key exists in the memory cache
        /// </summary>
        private bool TryGetCachedData(LibraryRequestKey internalKey, out object data)
        {
            data = null;
            
            // The memory cache is read under m_CallbackLock, the same lock InvokeCallbacks holds
            // while storing.
            lock (m_CallbackLock)
            {
                // Generate cache address from the request key
                var cacheAddress = GetCacheAddress(internalKey.Type, internalKey.CatalogUid, internalKey.AssetPath);
                
                // Check memory cache using address
                if (m_MemoryCache.TryGetValue(cacheAddress, out var cachedData))
                {
                    data = cachedData;
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Generate cache address from request parameters
        /// </summary>
        private string GetCacheAddress(RequestType requestType, string catalogUid, string assetPath)
        {
            // Null catalog or path become empty strings, so null and "" map to the same address.
            return CacheAddressTransformer.ToAddress(
                requestType,
                catalogUid ?? string.Empty,
                assetPath ?? string.Empty
            );
        }

        /// <summary>
        /// Convert cached data from cache storage format to RequestType-expected format.
        /// Delegates to CacheDataConverter for unified conversion logic.
        /// </summary>
        private object ConvertCachedDataForRequestType(object cachedData, RequestType requestType)
        {
            if (cachedData == null)
                return null;

            // For object-based types (Texture, Material, etc.): convert byte[] → object
            if (CacheDataConverter.ShouldCacheAsObject(requestType))
            {
                // If conversion returns null, the original bytes are returned unchanged rather
                // than null.
                if (cachedData is byte[] bytes)
                    return CacheDataConverter.ConvertBytesToObject(bytes, requestType) ?? cachedData;
            }

            // For byte-array types (RawBytes, etc.): convert object → byte[]
            if (!CacheDataConverter.ShouldCacheAsObject(requestType) && cachedData is not byte[])
                return CacheDataConverter.ConvertObjectToBytes(cachedData, requestType) ?? cachedData;

            // Data is already in the correct format
            return cachedData;
        }

        /// <summary>
        /// Store data in memory cache with proper format conversion based on RequestType.
        /// Delegates to CacheDataConverter for unified conversion logic.
        /// </summary>
        private void StoreInMemoryCache(LibraryRequestKey key, object data)
        {
            // Callers must hold m_CallbackLock; no lock is taken here around the m_MemoryCache
            // write.
            var cacheAddress = GetCacheAddress(key.Type, key.CatalogUid, key.AssetPath);

            if (CacheDataConverter.ShouldCacheAsObject(key.Type))
            {
                // Convert byte[] → object for object-based types (Textures, Material, etc.)
                object convertedData = (data is byte[] bytes)
                    ? CacheDataConverter.ConvertBytesToObject(bytes, key.Type)
                    : data;
                // A failed byte-to-object conversion stores null under this address, overwriting
                // any earlier entry.
                m_MemoryCache[cacheAddress] = convertedData;
            }
            else
            {
                // Convert object → byte[] for byte-array types (RawBytes, etc.)
                byte[] bytesData = data is byte[] b ? b : CacheDataConverter.ConvertObjectToBytes(data, key.Type);
                m_MemoryCache[cacheAddress] = bytesData;
            }
        }

        /// <summary>
        /// Removes an entry from the in-memory cache. Used when cache conversion
        /// fails at read time — the in-memory entry is corrupt and must be cleared
        /// so the next request can proceed cleanly instead of hitting the same
        /// failed conversion every cycle.
        /// </summary>
        private bool RemoveFromMemoryCache(LibraryRequestKey key)
        {
            var cacheAddress = GetCacheAddress(key.Type, key.CatalogUid, key.AssetPath);
            // Returns false when no entry existed for this address.
            return m_MemoryCache.Remove(cacheAddress);
        }

        /// <summary>
        /// Store data to disk cache with comprehensive error detection and automatic recovery.
        /// </summary>
        private async Task StoreToDiskCacheWithErrorHandling(LibraryRequestKey requestKey, byte[] data, 
            TimeSpan? customTTL = null, int assetVersion = 0, int version = 0)
        {
            try
            {
                // Both a false result and an exception lead to the same removal of the entry.
                bool success = await m_DiskCacheManager.StoreAsync(requestKey, data, customTTL, assetVersion, version);
                
                if (!success)
                {
                    // Disk write failure detected - remove the entry
                    m_DiskCacheManager.RemoveAsync(requestKey);
                    DLogger.LogWarning(this, 
                        $"[LibraryDataManager] Disk cache write failed for {requestKey} - removed from registry to prevent future bad data loading");
                }
            }
            catch (Exception ex)
            {
                // Unexpected disk cache error - remove the entry
                DLogger.LogError(this, 
                    $"[LibraryDataManager] Error during disk cache write for {requestKey}: {ex.Message}");
                try
                {
                    // Also not awaited; only exceptions thrown synchronously are caught here.
                    m_DiskCacheManager.RemoveAsync(requestKey);
                }
                catch (Exception removeEx)
                {
                    DLogger.LogError(this, 
                        $"[LibraryDataManager] Failed to remove failed cache entry {requestKey}: {removeEx.Message}");
                }
            }
        }

        /// <summary>
        /// ANTI-SPAM: Check if an asset has active subscriptions
        /// </summary>
        private bool HasActiveSubscriptions(string address)
        {
            lock (m_CallbackLock)
            {
                return m_ActiveSubscriptions.TryGetValue(address, out var requestIds) && requestIds.Count > 0;
            }
        }

        /// <summary>
        /// ANTI-SPAM: Add a subscription for an asset address
        /// </summary>
        private void AddActiveSubscription(string address, string requestId)
        {
            lock (m_CallbackLock)
            {
                if (!m_ActiveSubscriptions.TryGetValue(address, out var requestIds))
                {
                    // Created on the first requestId for an address and removed again when the set
                    // empties, so present sets are never empty.
                    requestIds = new HashSet<string>();
                    m_ActiveSubscriptions[address] = requestIds;
                }
                // Adding the same requestId twice has no effect, since the set ignores duplicates.
                requestIds.Add(requestId);
            }
        }

        /// <summary>
        /// ANTI-SPAM: Remove a subscription for an asset address
        /// </summary>
        private void RemoveActiveSubscription(string address, string requestId)
        {
            lock (m_CallbackLock)
            {
                if (m_ActiveSubscriptions.TryGetValue(address, out var requestIds))
                {
                    requestIds.Remove(requestId);
                    if (requestIds.Count == 0)
                    {
                        // Dropping empty sets keeps HasActiveSubscriptions a simple key-plus-count
                        // check.
                        m_ActiveSubscriptions.Remove(address);
                    }
                }
            }
        }

        /// <summary>
        /// Maintains (catalogUid, assetPath) -> handle lists in lockstep with m_Subscriptions writes/removes
        /// inside m_CallbackLock. Backs the O(1) paths in InvokeCallbacks and NotifySubscribersOfDeletion.
        /// </summary>
        private void IndexSubscription(long handle, string catalogUid, string assetPath)
        {
            // Callers must hold m_CallbackLock; the handle sets are not thread-safe.
            var key = (catalogUid ?? "", assetPath ?? "");
            if (!m_SubscriptionsByAsset.TryGetValue(key, out var handles))
            {
                handles = new HashSet<long>();
                m_SubscriptionsByAsset[key] = handles;
            }
            handles.Add(handle);
        }

        private void UnindexSubscription(long handle, string catalogUid, string assetPath)
        {
            var key = (catalogUid ?? "", assetPath ?? "");
            if (m_SubscriptionsByAsset.TryGetValue(key, out var handles))
            {
                handles.Remove(handle);
                if (handles.Count == 0)
                {
                    // An empty set is removed so the CancelRequest and abandonment checks see "no
                    // subscribers" when the key is absent.
                    m_SubscriptionsByAsset.Remove(key);
                }
            }
        }

        private HashSet<long> GetSubscriptionHandlesForAsset(string catalogUid, string assetPath)
        {
            var key = (catalogUid ?? "", assetPath ?? "");
            // Returns a shared empty set when none exists; callers must not modify the result.
            return m_SubscriptionsByAsset.TryGetValue(key, out var handles) ? handles : kEmptyHandleSet;
        }

        /// <summary>
        /// PROCESSING PHASE: Process unified request queue by RequestType.
        /// </summary>
        private async Task ProcessUnifiedRequestAsync(AssetRequest assetRequest, LibraryRequestKey internalKey)
        {
            try
            {

                // Load data at the requested level
                object data = null;
                
                data = await LoadDataFromRequestAsync(assetRequest, internalKey);
                bool isFullyAbandoned = false;
                // Cancellation is checked only after the load completes; data already loaded is
                // cached, not thrown away.
                if (assetRequest.Cts?.IsCancellationRequested ?? false)
                {
                    // Check if new subscribers arrived during load before abandoning the request.
                    lock (m_CallbackLock)
                    {
                        var assetPathKey = (internalKey.CatalogUid ?? "", internalKey.AssetPath ?? "");
                        // A new subscriber joining during the load keeps the request alive, and
                        // that subscriber is then notified normally.
                        bool hasSubscribers = m_SubscriptionsByAsset.TryGetValue(assetPathKey, out var handles) && handles.Count > 0;
                        if (!hasSubscribers)
                        {
                            isFullyAbandoned = true;
                            if (data != null)
                                StoreInMemoryCache(internalKey, data);
                            // Removed here because InvokeCallbacks, which normally removes it, is
                            // skipped for abandoned requests.
                            m_ActiveRequests.Remove(internalKey);
                        }
                    }
                }
                
                // Process successful or failed result
                if (isFullyAbandoned)
                {
                    DisposeAssetRequestCts(assetRequest);
                }
                else
                {
                    // Null data is reported to subscribers as a failure with a fixed message.
                    InvokeCallbacks(internalKey, assetRequest, data, data != null, data == null ? "Failed to load data" : null);
                    DisposeAssetRequestCts(assetRequest);
                }
                
            }
            catch (Exception ex)
            {
                LogUserAction("REQUEST_ERROR", $"Error processing {assetRequest.RequestType} request: {ex.Message}");
                
                // Error processing - null data means failure
                InvokeCallbacks(internalKey, assetRequest, null, false, ex.Message);
                DisposeAssetRequestCts(assetRequest);
            }
        }

        /// <summary>
        /// Dispose and clear assetRequest.Cts so completed requests don't leak a CancellationTokenSource.
        /// Capture-before-clear so any concurrent CancelRequest sees null and doesn't race dispose.
        /// </summary>
        private static void DisposeAssetRequestCts(AssetRequest assetRequest)
        {
            // The field is cleared before Dispose so a later CancelRequest finds null instead of a
            // disposed source.
            var cts = assetRequest.Cts;
            assetRequest.Cts = null;
            try
            {
                cts?.Dispose();
            }
            catch { }
        }
        
        /// <summary>
        /// HELPER: Create AssetRequest with internal key setup.
        /// </summary>
        private AssetRequest CreateAssetRequest(RequestType requestType, string catalogUid, string assetPath)
        {
            return new AssetRequest
            {
                RequestType = requestType,
                CatalogUid = catalogUid,
                AssetPath = assetPath,
                Priority = RequestPriority.Medium,
                RequestTime = DateTime.Now,
                // Initialize internal key for unified queue processing
                InternalKey = LibraryRequestKey.CreateAddressBased(requestType, catalogUid, assetPath)
            };
        }

        /// <summary>
        /// ATOMIC SUBSCRIBER EXTRACTION: caches by address, extracts subscribers atomically,
        /// then notifies them on the main thread.
        /// </summary>
        private void InvokeCallbacks(LibraryRequestKey internalKey, AssetRequest assetRequest, object data, bool success, string errorMessage = null)
        {
            // ATOMIC SUBSCRIBER EXTRACTION: Extract subscribers FIRST, then cache results
            // This eliminates race conditions caused by caching before extracting subscribers
            var subscribersToNotify = new List<(long handle, string requestId, AssetRequestCallback callback, 
                RequestType asyncType, string sourceFile, int sourceLine)>();
            int subscriptionCount = 0;
            string cancellerReport = null;

            lock (m_CallbackLock)
            {
                // STEP 1: Cache data FIRST (before removing from active requests)
                // This way callbacks can fetch from cache if they get delayed
                if (data != null)
                {
                    // Caching happens under the same lock as extraction, so a subscriber joining
                    // after this sees the cached data instead of waiting on a removed request.
                    StoreInMemoryCache(internalKey, data);
                }
                
                // STEP 2: ATOMIC EXTRACTION - Find subscribers for this (catalogUid, assetPath) pair via the reverse index.
                var matchingHandles = GetSubscriptionHandlesForAsset(internalKey.CatalogUid, internalKey.AssetPath);
                // Copied into a list under the lock because callbacks run later on the main
                // thread, after the handle set may have changed.
                subscribersToNotify = new List<(long, string, AssetRequestCallback, RequestType, string, int)>(matchingHandles.Count);
                foreach (var handle in matchingHandles)
                {
                    if (m_Subscriptions.TryGetValue(handle, out var subscription))
                    {
                        subscribersToNotify.Add((
                            handle,
                            subscription.requestId,
                            subscription.callback,
                            subscription.key.Type,
                            subscription.sourceFile,
                            subscription.sourceLine));
                    }
                }

                subscriptionCount = subscribersToNotify.Count;

                // STEP 3: Build the cancellation-context report BEFORE we evict the active
                // request — only needed when there WERE no subscribers to notify.
                if (subscriptionCount == 0 && internalKey.Type != RequestType.CatalogHeaders)
                {
                    // Built while still holding the lock, since BuildRecentCancellersReportLocked
                    // reads m_RecentlyCancelledSubs.
                    cancellerReport = BuildRecentCancellersReportLocked(internalKey.CatalogUid, internalKey.AssetPath);
                }

                // STEP 4: Remove from active requests (no more subscribers can join)
                m_ActiveRequests.Remove(internalKey);
            }
            
            // Log callback count only when there's something suspicious
            // Don't log routine counts as they create noise
            
            // STEP 5: Notify previously captured subscribers (outside callback lock to prevent deadlock)
            if (subscribersToNotify != null && subscribersToNotify.Count > 0)
            {
                // Dispatch callbacks to the main thread.
                foreach (var (handle, subRequestId, callback, asyncType, sourceFile, sourceLine) in subscribersToNotify)
                {
                    // Capture the loop variables for the lambda closure.
                    var capturedHandle = handle;
                    var capturedRequestId = subRequestId;
                    var capturedCallback = callback;
                    var capturedRequestType = asyncType;

                    // If no dispatcher is set, the captured subscribers are silently not notified.
                    m_MainThreadDispatcher?.Enqueue(() =>
                    {
                        try
                        {
                            // Conversion runs per subscriber inside the try, so a decode failure
                            // for one subscriber does not stop the others from being notified.
                            object callbackData = data;
                            if (data is byte[] bytesData)
                            {
                                 // Bytes are decoded into each subscriber's own request type, so
                                 // subscribers of different types on the same path receive
                                 // different objects.
                                 callbackData = CacheDataConverter.ConvertBytesToObject(bytesData, capturedRequestType);
                            }

                            // Call subscriber callback directly (not through request queue anymore) 
                            capturedCallback(capturedRequestId, assetRequest, callbackData, success, errorMessage);
                            // Only log actual problems - not successful retrievals
                        }
                        catch (Exception ex)
                        {
                            LogUserAction("CALLBACK_ERROR", $"Error notifying subscriber handle={capturedHandle}: {ex.Message}");
                            DLogger.LogError(this, $"[LibraryDataManager] SUBSCRIBER ERROR: Failed to notify subscriber handle={capturedHandle} requestId='{capturedRequestId}': {ex.Message}");
                        }
                    });
                }
            }
            
            // Always log when there are no subscribers - this is a potential resource leak
            // that could prevent UI elements from being updated
            if (subscriptionCount == 0)
            {
                // CATALOG HEADERS EXEMPTION: Downloads are cached to disk for reuse, so subscribers may not be waiting
                if (internalKey.Type == RequestType.CatalogHeaders)
                {
                    // CatalogHeaders results with no subscribers are logged at info level and get
                    // no cancellers report.
                    DLogger.Log(this, $"[LibraryDataManager] No live subscribers for bootstrap key '{internalKey}' (cache will serve later subscribers)");
                }
                else
                {
                    // The cancellers report distinguishes "no subscriber was ever there"
                    // from "the only subscriber cancelled mid-flight".
                    DLogger.LogWarning(this, $"[LibraryDataManager] NO NOTIFICATIONS: No subscribers found for key '{internalKey}'. RecentCancellers={cancellerReport}");
                }
            }
        }
        

        /// <summary>
        /// Notify subscribers of asset deletion (file removed from manifest)
        /// </summary>
        private void NotifySubscribersOfDeletion(string catalogUid, string assetPath, string reason = "Asset deleted")
        {

            // Empty catalog or path would be mapped to "" and might match unrelated index entries,
            // so such calls are rejected.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
            {
                DLogger.LogWarning(this, $"[LibraryDataManager]  DELETION NOTIFY: Invalid parameters - catalogUid='{catalogUid}' assetPath='{assetPath}'");
                return;
            }
            
            // Find all subscribers waiting for this asset
            List<(long handle, string requestId, AssetRequestCallback callback, RequestType asyncType, string sourceFile, int sourceLine)> subscribersToNotify = null;

            // Only extraction happens under the lock; callbacks run afterwards so a callback can
            // re-subscribe or cancel without deadlock.
            lock (m_CallbackLock)
            {
                // O(1) via reverse index.
                var matchingHandles = GetSubscriptionHandlesForAsset(catalogUid, assetPath);
                subscribersToNotify = new List<(long handle, string requestId, AssetRequestCallback callback, RequestType asyncType, string sourceFile, int sourceLine)>(matchingHandles.Count);
                foreach (var handle in matchingHandles)
                {
                    if (m_Subscriptions.TryGetValue(handle, out var sub))
                    {
                        subscribersToNotify.Add((
                            handle,
                            sub.requestId,
                            sub.callback,
                            sub.key.Type,
                            sub.sourceFile,
                            sub.sourceLine));
                    }
                }
            }
            
            // Subscriptions are not removed here; the deleted handles stay registered after being
            // notified.
            if (subscribersToNotify != null && subscribersToNotify.Count > 0)
            {
                // Create a dummy request for the callback (the actual request may have been deleted)
                var dummyRequest = new AssetRequest
                {
                    CatalogUid = catalogUid,
                    AssetPath = assetPath,
                    RequestType = RequestType.RawBytes,
                    Priority = RequestPriority.High
                };


                // Notify each subscriber of the deletion
                foreach (var (handle, requestId, callback, asyncType, sourceFile, sourceLine) in subscribersToNotify)
                {
                    try
                    {
                        // Call callback with null data to indicate asset was deleted
                        callback(requestId, dummyRequest, null, false, reason);
                        
                    }
                    catch (Exception ex)
                    {
                        LogUserAction("CALLBACK_ERROR", $"Error notifying subscriber of deletion handle={handle}: {ex.Message}");
                        DLogger.LogError(this, $"[LibraryDataManager]  DELETION ERROR: Failed to notify subscriber handle={handle} requestId='{requestId}': {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// DEBUG: Get current subscription count for monitoring
        /// </summary>
        public int GetSubscriptionCount()
        {
            lock (m_CallbackLock)
            {
                return m_Subscriptions.Count;
            }
        }

        /// <summary>
        /// DIAGNOSTIC: Get detailed subscription info for debugging stuck requests
        /// Reconstructs CacheAddress using CacheAddressTransformer for compatibility
        /// </summary>
        public List<(long handle, RequestType requestType, string catalogUid, string assetPath, string requestId, string sourceFile, int sourceLine)> GetSubscriptionDebugInfo()
        {
            lock (m_CallbackLock)
            {
                return m_Subscriptions.Select(kvp => {
                    // Reconstruct CacheAddress using CacheAddressTransformer
                    var key = kvp.Value.key;
                    var cacheAddress = GetCacheAddress(key.Type, key.CatalogUid, key.AssetPath);
                    
                    if (CacheAddressTransformer.TryParseAddress(cacheAddress, out var resultType, out var resultCat, out var resultAsset))
                    {
                        // Parsed values are used when parsing succeeds; null parts are shown as
                        // the text "null".
                        return (kvp.Key, resultType, resultCat ?? "null", resultAsset ?? "null", kvp.Value.requestId, kvp.Value.sourceFile, kvp.Value.sourceLine);
                    }
                    
                    // Fallback to direct key properties if parsing fails
                    return (kvp.Key, key.Type, key.CatalogUid ?? "null", key.AssetPath ?? "null", kvp.Value.requestId, kvp.Value.sourceFile, kvp.Value.sourceLine);
                }).OrderBy(x => x.Item2).ThenBy(x => x.Item3).ThenBy(x => x.Item4).ToList();
            }
        }

        /// <summary>
        /// DIAGNOSTIC: Log subscription count warnings for monitoring
        /// </summary>
        public void LogSubscriptionStatus()
        {
            var debugInfo = GetSubscriptionDebugInfo();
            var count = debugInfo.Count;


            // Counts of 50 or less, including zero, produce no log output.
            if (count == 0)
            {
                return;
            }
            
            // Above 100 logs the high warning; 51 to 100 logs the moderate one.
            if (count > 100)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] HIGH SUBSCRIPTION COUNT: {count} active subscriptions - potential memory leak?");
            }
            else if (count > 50)
            {
                DLogger.LogWarning(this, $"[LibraryDataManager] MODERATE SUBSCRIPTION COUNT: {count} active subscriptions - monitor for growth");
            }
        }
    }
}
