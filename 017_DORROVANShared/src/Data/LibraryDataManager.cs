using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lanrovel.client;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Services;
using System.Text.RegularExpressions;
using DORROVAN.Shared.Serialization;

namespace DORROVAN.Shared.Data
{
	/// <summary>
	/// Enhanced Library Data Manager that coordinates between RequestManager and SmartCacheManager.
	/// </summary>
	public partial class LibraryDataManager : ILibraryDataManager, IDisposable, DORROVAN.Shared.Services.IDiagnosticProvider
	{
		private static void ResetStaticFields() { s_InstanceCount = 0; }

		// Folders manifest filename.
		// MUST NOT appear in the asset manifest ownAssets — stored in tblCatalogsIndex.
		public const string FOLDERS_MANIFEST_FILENAME = "_folders.json";
		// Per-instance id computed at construction
		private readonly int m_InstanceId;

		/// <summary>
		/// Gets or creates a per-path SemaphoreSlim(1,1) that serializes concurrent
		/// SaveBinaryAssetAsync calls destined for the same (catalogUid, assetPath) key.
		/// Different paths get independent semaphores.
		/// </summary>
		private SemaphoreSlim GetPathSaveLock(string catalogUid, string assetPath)
		{
			// Both parts go into one key, so the same catalog and path always get the same
			// semaphore. Saves to one file therefore run one at a time, while other paths proceed
			// independently.
			var key = $"{catalogUid}|{assetPath}";
			return m_PathSaveLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
		}

		/// <summary>
		/// Gets or creates a per-catalog save concurrency limiter.
		/// Initialized on first access with the default concurrency from kDefaultCatalogSaveConcurrency.
		/// The limiter is then replaced when a saving cycle calls SetSaveConcurrency.
		/// </summary>
		private SemaphoreSlim GetCatalogSaveLimiter(string catalogUid)
		{
			// GetOrAdd only creates on first use. Once SetSaveConcurrency or ResetSaveConcurrency
			// has stored a limiter, that one is returned instead.
			return m_CatalogSaveLimiters.GetOrAdd(catalogUid,
				_ => new SemaphoreSlim(kDefaultCatalogSaveConcurrency, kDefaultCatalogSaveConcurrency));
		}

		/// <summary>
		/// Set the save concurrency for a catalog. Called by DORROVANContentManager at
		/// the start/end of a saving cycle.
		/// </summary>
		public void SetSaveConcurrency(string catalogUid, int maxConcurrency)
		{
			// The entry is replaced, not resized. Saves already holding the old semaphore release
			// into it, so for a while those saves and new saves on this limiter can run together.
			// A maxConcurrency below 1 makes the SemaphoreSlim constructor throw.
			var newLimiter = new SemaphoreSlim(maxConcurrency, maxConcurrency);
			m_CatalogSaveLimiters[catalogUid] = newLimiter;
			DLogger.Log(this, $"[LibraryDataManager] SetSaveConcurrency: catalog={catalogUid} concurrency={maxConcurrency}", "SetSaveConcurrency", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 192);
		}

		/// <summary>
		/// Restore the default save concurrency for a catalog. Called at the start
		/// of a saving cycle to prevent one client's value from persisting into the
		/// next cycle (e.g. if that client is no longer open for saving).
		/// </summary>
		public void ResetSaveConcurrency(string catalogUid)
		{
			// Same replacement as SetSaveConcurrency, with a fresh limiter at full default count
			// (4). Saves still in flight on the previous limiter are not counted against it.
			var newLimiter = new SemaphoreSlim(kDefaultCatalogSaveConcurrency, kDefaultCatalogSaveConcurrency);
			m_CatalogSaveLimiters[catalogUid] = newLimiter;
			DLogger.Log(this, $"[LibraryDataManager] ResetSaveConcurrency: catalog={catalogUid} restored to {kDefaultCatalogSaveConcurrency}", "ResetSaveConcurrency", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 204);
		}

		/// <summary>
		/// Perform a serialized save through both the per-asset semaphore (concurrent
		/// request serialization for the same file path) and the per-catalog concurrency
		/// limiter. Multiple saves from the same catalog are allowed to proceed
		/// in parallel up to the configured concurrency limit.
		/// Retries on HTTP 409 Conflict and on transient failures, up to maxRetries attempts.
		/// </summary>
		private async Task<AssetInfo> SerializedSaveAsync(string catalogUid, string assetPath,
			byte[] bytes, string callerName, int maxRetries = 3, string catalogTypeHint = null)
		{
			var pathLock = GetPathSaveLock(catalogUid, assetPath);
			// The limiter instance is read once and kept in a local. If SetSaveConcurrency or
			// ResetSaveConcurrency swaps the dictionary entry mid-save, this call still releases
			// the same semaphore it waited on.
			var catalogLimiter = GetCatalogSaveLimiter(catalogUid);

			DLogger.Log(this, $"[LDM_SAVE] {callerName} WAITING for save semaphore for {catalogUid}/{assetPath}", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 231);
			// The path lock is taken before the catalog limiter. If waiting on the limiter throws,
			// the path lock is released here, because the finally below only runs once both are
			// held.
			await pathLock.WaitAsync().ConfigureAwait(false);
			try
			{
				await catalogLimiter.WaitAsync().ConfigureAwait(false);
			}
			catch
			{
				pathLock.Release();
				throw;
			}
			DLogger.Log(this, $"[LDM_SAVE] {callerName} ACQUIRED save semaphore for {catalogUid}/{assetPath}", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 248);

			try
			{
				// Resolve the AssetsApi by catalog type hint, falling back to header lookup
				EnsureAssetsApiAvailable();
				var typeHint = !string.IsNullOrEmpty(catalogTypeHint)
					? catalogTypeHint
					: (GetCatalogTypeFromHeaders(catalogUid) ?? "gameproject");
				var assetsApi = GetAssetsApiForCatalogType(typeHint);
				if (assetsApi == null)
				{
					// Fallback: try without hint resolution if hint gave nothing
					assetsApi = GetAssetsApiForCatalogType(GetCatalogTypeFromHeaders(catalogUid) ?? "gameproject");
				}

				if (assetsApi == null)
				{
					DLogger.LogError(this, $"[LDM_SAVE] {callerName} ERROR - No AssetsApi available for {catalogUid} (catalogTypeHint='{catalogTypeHint ?? ""}')", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 265);
					// Returns null without trying to save. The finally still releases both
					// semaphores.
					return null;
				}

				// Retry loop for busy retries. Transient network/server failures are
				// retried more broadly, with a little jitter to avoid synchronized saves.
				for (int attempt = 1; attempt <= maxRetries; attempt++)
				{
					try
					{
						var result = await assetsApi.SaveBinaryAssetAsync(catalogUid, assetPath, bytes).ConfigureAwait(false);
						DLogger.Log(this, $"[LDM_SAVE] {callerName} COMPLETED for {catalogUid}/{assetPath}, version={result?.Version} (attempt {attempt}/{maxRetries})", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 284);
						return result;
					}
					catch (Exception ex) when (attempt < maxRetries && IsRetryableSaveFailure(ex))
					{
						// A conflict is recognised only by "409" appearing in the exception
						// message text. The same test is used in IsRetryableSaveFailure.
						var isConflict = ex.Message != null && ex.Message.Contains("409");
						// Conflicts back off linearly (100 ms, then 200 ms, ...). Other retryable
						// failures use the jittered exponential delay.
						var delayMs = isConflict
							? (100 * attempt)
							: TransientSaveRetryDelayMs(attempt);
						DLogger.LogWarning(this, $"[LDM_SAVE] {callerName} GOT {(isConflict ? "409 CONFLICT" : "TRANSIENT FAILURE")} for {catalogUid}/{assetPath} (attempt {attempt}/{maxRetries}): {ex.Message} — retrying in {delayMs}ms...", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 293);

						await Task.Delay(delayMs).ConfigureAwait(false);
					}
				}

				// Final attempt without retry
				{
					var result = await assetsApi.SaveBinaryAssetAsync(catalogUid, assetPath, bytes).ConfigureAwait(false);
					DLogger.Log(this, $"[LDM_SAVE] {callerName} COMPLETED for {catalogUid}/{assetPath}, version={result?.Version} (final attempt)", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 300);
					return result;
				}
			}
			catch (Exception ex)
			{
				// Every failure is logged here, including the last retryable one and the ones that
				// are not retryable. It is then rethrown to the caller.
				LogAssetSaveFailure(
					$"[LDM_SAVE] {callerName} EXCEPTION for {catalogUid}/{assetPath}: {ex.Message}", ex);
				throw;
			}
			finally
			{
				// Releases happen in reverse order of acquisition, and only on paths where both
				// were acquired.
				catalogLimiter.Release();
				pathLock.Release();
				DLogger.Log(this, $"[LDM_SAVE] {callerName} RELEASED save semaphore for {catalogUid}/{assetPath}", "SerializedSaveAsync", "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 315);
			}
		}

		private static bool IsRetryableSaveFailure(Exception ex)
		{
			// A 409 in the message is always retryable. Anything else is decided by
			// TransientFailure.IsRetryable.
			if (ex.Message != null && ex.Message.Contains("409"))
			{
				return true;
			}
			return TransientFailure.IsRetryable(ex);
		}

		/// <summary>
		/// Exponential backoff (400ms * 2^(attempt-1)) with ±50% uniform jitter.
		/// Jitter decorrelates concurrent savers whose errors cluster on the same windows.
		/// </summary>
		private static int TransientSaveRetryDelayMs(int attempt)
		{
			// Example: attempt 1 has a base of 400 ms, so the delay is 200–599 ms; attempt 2 has a
			// base of 800 ms, so 400–1199 ms; attempt 3 has a base of 1600 ms.
			var baseMs = 400d * Math.Pow(2, attempt - 1);
			double factor;
			// Random instances are not thread-safe, and this one is static and shared by
			// concurrent savers, so access is locked.
			lock (s_SaveRetryJitter)
			{
				factor = 0.5 + s_SaveRetryJitter.NextDouble(); // [0.5 .. 1.5)
			}
			return (int)(baseMs * factor);
		}

		private readonly LibraryRequestManager m_RequestManager; // Our clean implementation
		private readonly LibraryLoadingConfig m_Config;
		private readonly ICacheStorage m_DiskCacheManager;
	private readonly ILibraryManagerService m_LibraryManager; // Proper delegation pattern using interfaces
private readonly IMainThreadDispatcher m_MainThreadDispatcher;
		private readonly IJsonSerializer m_JsonSerializer; // Platform-agnostic JSON serialization
		
			// State
	private bool m_IsInitialized;
		private bool m_IsDisposed;
		private string m_CurrentOpenCatalogUid;
		private Timer m_StatusLogTimer;
		
		// Cached reference to game assets API endpoint to avoid repeated lanrovel access
		private IAssetsApi m_CachedAssetsApi;
		// Cached reference to image collection assets API endpoint
		private IAssetsApi m_CachedImageCollectionAssetsApi;
		// External catalog bridges: use CatalogsMgr as the single checkout/save/cache
		// authority while preserving LDM's existing load/cache/event routing.
		private Dictionary<string, IAssetsApi> m_ExternalAssetsApis = new Dictionary<string, IAssetsApi>();
		
		// Pre-materialized asset counter: monotonically increasing log sequence number.
		private int m_LogSequenceNumber;

		// Default max concurrency before SetSaveConcurrency is called.
		private const int kDefaultCatalogSaveConcurrency = 4;
		private const int kMaxRecentlyCancelledPerKey = 5;

		private static string MakeSubkey(string catalogUid, string assetPath)
		{
			// An empty key means "no key". Callers treat it as never tombstoned and never store
			// it.
			return (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
				? string.Empty
				: catalogUid + "|" + assetPath;
		}

		private bool IsTombstoned(string catalogUid, string assetPath)
		{
			var key = MakeSubkey(catalogUid, assetPath);
			// If either part is empty there is no key, so the item is never reported as
			// tombstoned.
			if (string.IsNullOrEmpty(key)) return false;
			if (m_Tombstones.TryGetValue(key, out var expiresUtc))
			{
				if (DateTime.UtcNow < expiresUtc)
				{
					return true;
				}
				// Expired tombstones are removed lazily, only when they are next checked.
				m_Tombstones.TryRemove(key, out _);
			}
			return false;
		}

		private void SetTombstone(string catalogUid, string assetPath, TimeSpan ttl)
		{
			var key = MakeSubkey(catalogUid, assetPath);
			if (string.IsNullOrEmpty(key)) return;
			// Setting again overwrites the expiry, so a repeat cancel extends the window from now.
			m_Tombstones[key] = DateTime.UtcNow.Add(ttl);
		}
		
		/// <summary>
		/// Generate a per-instance id by atomically incrementing the subscription sequence.
		/// </summary>
		private long GenerateRequestId() => Interlocked.Increment(ref m_SubscriptionSeq);


		/// <summary>
		/// Check if we're currently running on the main thread
		/// </summary>
		private bool IsMainThread()
		{
			return Thread.CurrentThread.ManagedThreadId == 1; // Main thread typically has ID 1
		}
		
		// Events for core data coordination
	/// <summary>
	/// Fired when catalog headers loaded (for all catalogs).
	/// </summary>
	public event Action<string> OnCatalogHeadersLoaded;
		
		/// <summary>
		/// Fired when cache hit occurs (data loaded from SmartCacheManager).
		/// </summary>
	public event Action<string, string, long> OnCacheHit;
		
		/// <summary>
		/// Fired when cache miss occurs (data needs to be requested from server).
		/// </summary>
	public event Action<string, string> OnCacheMiss;
		
		/// <summary>
		/// Fired when folder contents are loaded.
		/// </summary>
	public event Action<string, List<object>> OnFolderContentsLoaded;
		
/// <summary>
/// Fired when item details are loaded.
/// </summary>
public event Action<string, object> OnItemDetailsLoaded;

/// <summary>
/// Fired when loading fails.
/// </summary>
public event Action<Exception> OnLoadingError;

/// <summary>
/// Fired when a batch of catalogs is loaded.
/// </summary>
public event EventHandler<CatalogBatchLoadedEventArgs> OnCatalogBatchLoaded;

/// <summary>
/// Fired when manifest data is loaded for specific asset UIDs.
/// </summary>
public event Action<string, ProjectManifestData> OnProjectManifestsLoaded;

		/// <summary>
		/// Fired when visual assets are identified for a catalog.
		/// Use this to get the list of visual assets without loading their content.
		/// </summary>
		public event Action<string, List<VisualAssetInfo>> OnVisualAssetsIdentified;

	/// <summary>
	/// Fired when visual asset metadata or geometry data is loaded.
	/// </summary>
	[Obsolete("Use RequestAsset() with AssetRequestCallback instead. This event will be removed in a future version.")]
public event EventHandler<VisualAssetLoadedEventArgs> OnVisualAssetLoaded;

/// <summary>
/// Fired when a thumbnail is loaded for a visual asset.
/// </summary>
		[Obsolete("Use RequestAsset() with AssetRequestCallback instead. This event will be removed in a future version.")]
		public event EventHandler<ThumbnailLoadedEventArgs> OnThumbnailLoaded;
		
		/// <summary>
		/// Fired when a thumbnail fails to load.
		/// </summary>
		[Obsolete("Use RequestAsset() with AssetRequestCallback instead. This event will be removed in a future version.")]
		public event EventHandler<ThumbnailLoadFailedEventArgs> OnThumbnailLoadFailed;

		/// <summary>
		/// Unified asset request method - centralized asset loading coordination.
		/// Answers from cache when possible, otherwise dedups against in-flight requests
		/// and dispatches through ProcessUnifiedRequestAsync.
		/// </summary>
		/// <param name="requestId">Unique identifier for tracking</param>
		/// <param name="requestType">Type of request to process</param>
		/// <param name="catalogUid">Target catalog UID</param>
		/// <param name="assetPath">Target asset path</param>
		/// <param name="callback">Unified callback for this request</param>
		/// <param name="priority">Request priority</param>
		/// <param name="sourceFile">Caller identity capture; do not pass explicitly.</param>
		/// <param name="sourceLine">Caller identity capture; do not pass explicitly.</param>
		public (bool delivered, long handle) RequestAsset(string requestId, RequestType requestType,
			string catalogUid = null, string assetPath = null, AssetRequestCallback callback = null,
			RequestPriority priority = RequestPriority.Medium,
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
		{
			var key = LibraryRequestKey.CreateAddressBased(requestType, catalogUid, assetPath);
			var cacheAddress = GetCacheAddress(requestType, catalogUid, assetPath);
			var handle = 0L;

			// Remove any existing subscription for this request id and request type
			lock (m_CallbackLock)
			{
				// At most one earlier subscription with the same requestId and request type is
				// removed. Re-requesting with an id replaces its callback instead of adding a
				// second one.
				foreach (var kv in GetSubscriptionHandlesForAsset(catalogUid, assetPath))
				{
					if (m_Subscriptions.TryGetValue(kv, out var tup) && tup.Item2 == requestId && tup.Item1.Type == requestType)
					{
						handle = kv;
						break;
					}
				}
				if (handle != 0L)
				{
					UnindexSubscription(handle, catalogUid, assetPath);
					m_Subscriptions.Remove(handle);
					if (m_ActiveSubscriptions.TryGetValue(cacheAddress, out var ids))
					{
						ids.Remove(requestId);
						// Empty id sets are dropped so the address no longer counts as actively
						// subscribed.
						if (ids.Count == 0) m_ActiveSubscriptions.Remove(cacheAddress);
					}
				}
			}
			
			// CACHE CHECK: Check cache first before any processing
			if (TryGetCachedData(key, out var cachedData))
			{
				// Execute callback immediately with cached data
				if (callback != null)
				{
					try
					{
						// Convert raw bytes to proper object type for callbacks
						object callbackData = cachedData;
						// The cache can hold raw bytes. They are converted to the object shape the
						// request type expects before the callback sees them.
						if (cachedData is byte[] rawBytes)
						{
							callbackData = CacheDataConverter.ConvertBytesToObject(rawBytes, requestType);
						}
						
						var cachedReq = new AssetRequest { RequestType = requestType, CatalogUid = catalogUid, AssetPath = assetPath, Priority = priority, RequestTime = DateTime.Now, InternalKey = key };
						// On a cache hit the callback runs synchronously on the caller's thread,
						// before RequestAsset returns. Callback exceptions are logged and never
						// propagated.
						callback.Invoke(requestId, cachedReq, callbackData, true, null);
					}
					catch (Exception ex)
					{
						LogUserAction("CALLBACK_ERROR", $"Error invoking immediate callback for {requestId}: {ex.Message}");
					}
				}
				
				// Register a persistent data subscription for wrapper callbacks so cache/pipeline updates still propagate
				lock (m_CallbackLock)
				{
					// A subscription is still registered after a cache hit, so later commits for
					// this key reach the same callback. A null callback still uses up a handle but
					// registers nothing.
					handle = m_SubscriptionSeq++;
					if (callback != null)
					{
						m_Subscriptions[handle] = (key, requestId, callback, sourceFile, sourceLine);
						IndexSubscription(handle, catalogUid, assetPath);
						var cacheAddress2 = GetCacheAddress(requestType, catalogUid, assetPath);
						AddActiveSubscription(cacheAddress2, requestId);
					}
				}
				return (true, handle); // Return true: data was cached and returned immediately
			}
			else
			{
				
				// Create new request and trigger processing (unified path)
				bool isNewRequest = false;
				AssetRequest newReq;

				lock (m_CallbackLock)
				{
					// DEDUP GATE: reuse the in-flight request so the new subscription
					// piggybacks on the same callback dispatch.
					if (!m_ActiveRequests.TryGetValue(key, out newReq))
					{
						newReq = new AssetRequest
						{
							RequestType = requestType,
							CatalogUid = catalogUid,
							AssetPath = assetPath,
							Priority = priority,
							RequestTime = DateTime.Now,
							InternalKey = key,
							Cts = new CancellationTokenSource()
						};
						m_ActiveRequests[key] = newReq;
						isNewRequest = true;
					}
				}

				// Register subscription after the dedup decision so a multiplexed callback
				// still receives the in-flight result.
				lock (m_CallbackLock)
				{
					handle = m_SubscriptionSeq++;
					if (callback != null)
					{
						m_Subscriptions[handle] = (key, requestId, callback, sourceFile, sourceLine);
						IndexSubscription(handle, catalogUid, assetPath);
						AddActiveSubscription(cacheAddress, requestId);
					}
				}

				if (isNewRequest)
				{
					// Unified async dispatch - handles all request types uniformly.
					ProcessUnifiedRequestAsync(newReq, key);
				}

				return (false, handle);
			}
		}
		
		/// <summary>
		/// Unified bytes request at the explicit byte layer (LDM section 06).
		/// RequestType.RawBytes shares the same cache, subscription, and cancellation
		/// machinery as every other request routed through RequestAsset.
		/// </summary>
		/// <param name="requestId">Unique identifier for tracking</param>
		/// <param name="catalogUid">Target catalog UID</param>
		/// <param name="path">Asset path that materializes these bytes</param>
		/// <param name="callback">Unified bytes callback for this request</param>
		/// <param name="priority">Request priority</param>
		/// <param name="sourceFile">Caller identity capture; do not pass explicitly.</param>
		/// <param name="sourceLine">Caller identity capture; do not pass explicitly.</param>
		/// <returns>True if request was initiated or data was returned from cache</returns>
		public (bool delivered, long handle) RequestBytes(string requestId, string catalogUid, string path, BytesRequestCallback callback, RequestPriority priority = RequestPriority.Medium,
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
		{
			// Path-as-identity (LDM section 02): never expose a manifest path as a bytes request.
			if (string.Equals(path, FOLDERS_MANIFEST_FILENAME, StringComparison.OrdinalIgnoreCase))
			{
				DLogger.LogError(
					this,
					$"[LibraryDataManager] RequestBytes: {FOLDERS_MANIFEST_FILENAME} must be requested via RequestFolderManifestAndWaitAsync",
					nameof(RequestBytes),
					"/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs",
					657);
				// The folders manifest is rejected here. The callback gets a failure and the
				// return value reports true with handle 0, so there is no subscription to cancel.
				try { callback?.Invoke(requestId, catalogUid, path, null, false, "Use RequestFolderManifestAndWaitAsync"); }
				catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking bytes callback for {requestId}: {ex.Message}"); }
				return (true, 0L);
			}

			var key = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, path);
			if (TryGetCachedData(key, out var cachedData))
			{
				// Cached data that is not a byte array falls through to the gates below instead of
				// being answered here.
				if (cachedData is byte[] rawBytes)
				{
					try { callback?.Invoke(requestId, catalogUid, path, rawBytes, true, null); }
					catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking immediate bytes callback for {requestId}: {ex.Message}"); }

					long subId;
					lock (m_CallbackLock)
					{
						// This subscription wraps the bytes callback so later updates to the key
						// convert the object payload back to byte[].
						subId = m_SubscriptionSeq++;
						if (callback != null)
						{
							AssetRequestCallback dataCallback = (rid, req, data, success, error) =>
							{
								var bytes = data as byte[];
								try { callback?.Invoke(rid, catalogUid, path, bytes, success, error); }
								catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking bytes callback for {rid}: {ex.Message}"); }
							};
							m_Subscriptions[subId] = (key, requestId, dataCallback, sourceFile, sourceLine);
							IndexSubscription(subId, catalogUid, path);
						}
					}
					return (true, subId);
				}
			}

			// Tombstone short-circuit: a path whose entry was just cancelled returns a
			// definitive SR_ERROR_NOT_FOUND-shaped error so the grid can drop the orphaned
			// subscription instead of waiting forever for a cache hit that never arrives.
			// Symmetric with the speculative early-outs but driven by explicit cancellation.
			if (IsTombstoned(catalogUid, path))
			{
				try { callback?.Invoke(requestId, catalogUid, path, null, false, "Asset not found"); }
				catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking tombstone bytes callback for {requestId}: {ex.Message}"); }
				lock (m_CallbackLock)
				{
					var tombSubId = m_SubscriptionSeq++;
					if (callback != null)
					{
						AssetRequestCallback dataCallback = (rid, req, data, success, error) =>
						{
							var bytes = data as byte[];
							try { callback?.Invoke(rid, catalogUid, path, bytes, success, error); }
							catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking bytes callback for {rid}: {ex.Message}"); }
						};
						m_Subscriptions[tombSubId] = (key, requestId, dataCallback, sourceFile, sourceLine);
						IndexSubscription(tombSubId, catalogUid, path);
					}
					return (true, tombSubId);
				}
			}

			// Skip doomed requests for paths the loaded manifest does not (yet) list and
			// that have no record on disk. Defer the work; the subscription registered
			// here will be re-driven by a later commit event or re-request.
			bool manifestLoaded = false;
			bool pathInOwnManifest = false;
			bool sidecarOnDisk = false;
			try
			{
				lock (m_StateLock)
				{
					if (m_LoadedManifests.TryGetValue(catalogUid, out var m))
					{
						if (m?.AssetManifest?.OwnAssets != null)
						{
							manifestLoaded = true;
							pathInOwnManifest = m.AssetManifest.OwnAssets.Exists(a =>
								string.Equals(a.AssetPath, path, StringComparison.OrdinalIgnoreCase));
						}
					}
				}
				// The disk lookup only runs when a loaded manifest lacks the path. Otherwise no
				// disk lookup is done.
				if (manifestLoaded && !pathInOwnManifest && m_DiskCacheManager != null)
				{
					// Disk check is keyed by the SAME cache key used by the
					// SmartCacheManager write path (Type+CatalogUid+Path).
					sidecarOnDisk = m_DiskCacheManager.TryGetRecord(key, out var _);
				}
			}
			catch
			{
				// Anything off in the gating logic falls through to the regular
				// request path. The early-out is purely an optimization.
			}
			// Skipped only when a manifest is loaded, does not list the path and nothing is on
			// disk. If no manifest is loaded the normal request path is used.
			if (manifestLoaded && !pathInOwnManifest && !sidecarOnDisk)
			{
				// Register a persistent data subscription so the consumer's callback fires
				// when the asset arrives later (the SmartCacheManager data-arrival
				// pipeline will look this subscription up by key and broadcast on commit).
				try { callback?.Invoke(requestId, catalogUid, path, null, false, "Asset not yet in manifest"); }
				catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking speculative bytes callback for {requestId}: {ex.Message}"); }
				long specSubId;
				lock (m_CallbackLock)
				{
					specSubId = m_SubscriptionSeq++;
					if (callback != null)
					{
						AssetRequestCallback dataCallback = (rid, req, data, success, error) =>
						{
							var bytes = data as byte[];
							try { callback?.Invoke(rid, catalogUid, path, bytes, success, error); }
							catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking bytes callback for {rid}: {ex.Message}"); }
						};
						m_Subscriptions[specSubId] = (key, requestId, dataCallback, sourceFile, sourceLine);
						IndexSubscription(specSubId, catalogUid, path);
					}
				}
				return (true, specSubId);
			}

			// This adapts RequestAsset's object payload to the bytes callback. A non-byte payload
			// arrives as null.
			var bytesCallback = new AssetRequestCallback((rid, req, data, success, error) =>
			{
				var bytes = data as byte[];
				try { callback?.Invoke(rid, catalogUid, path, bytes, success, error); }
				catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking bytes callback for {rid}: {ex.Message}"); }
			});
			return RequestAsset(requestId, RequestType.RawBytes, catalogUid, path, bytesCallback, priority, sourceFile, sourceLine);
		}

		/// <summary>
		/// Watch an explicit (catalogUid, path) byte subscription without creating a
		/// fetch of its own.
		/// </summary>
		public long WatchBytes(string requestId, string catalogUid, string path, BytesRequestCallback callback,
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
		{
			// Invalid arguments or a null callback register nothing and return handle 0.
			if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(path) || callback == null) return 0L;
			if (string.Equals(path, FOLDERS_MANIFEST_FILENAME, StringComparison.OrdinalIgnoreCase))
			{
				DLogger.LogError(
					this,
					$"[LibraryDataManager] WatchBytes: {FOLDERS_MANIFEST_FILENAME} must be requested via RequestFolderManifestAndWaitAsync",
					nameof(WatchBytes),
					"/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs",
					822);
				return 0L;
			}

			var key = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, catalogUid, path);
			long subId;
			lock (m_CallbackLock)
			{
				subId = m_SubscriptionSeq++;
				AssetRequestCallback dataCallback = (rid, req, data, success, error) =>
				{
					var bytes = data as byte[];
					try { callback?.Invoke(rid, catalogUid, path, bytes, success, error); }
					catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking watch bytes callback for {rid}: {ex.Message}"); }
				};
				m_Subscriptions[subId] = (key, requestId, dataCallback, sourceFile, sourceLine);
				IndexSubscription(subId, catalogUid, path);
				// Unlike RequestBytes' early-outs, a watch is also recorded as an active
				// subscription on the address, without starting a fetch.
				AddActiveSubscription(GetCacheAddress(RequestType.RawBytes, catalogUid, path), requestId);
			}
			return subId;
		}

		/// <summary>
		/// Typed thumbnail request — a thin adapter over RequestAsset(Type=Thumbnail). The callback
		/// ABI is preserved: bytes exist only on success; an empty payload is never surfaced as bytes.
		/// </summary>
		/// <param name="requestId">Unique identifier for tracking</param>
		/// <param name="catalogUid">Target catalog UID</param>
		/// <param name="assetPath">Target asset path</param>
		/// <param name="callback">Thumbnail callback for this request</param>
		/// <param name="priority">Request priority</param>
		/// <param name="sourceFile">Caller identity capture; do not pass explicitly.</param>
		/// <param name="sourceLine">Caller identity capture; do not pass explicitly.</param>
		/// <returns>True if request was initiated or data was returned from cache</returns>
		public (bool hadCachedData, long handle) RequestThumbnailBytes(string requestId, string catalogUid, string assetPath, Action<string, AssetRequest, byte[], bool, string> callback, RequestPriority priority = RequestPriority.Medium,
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
		{
			// Generic callback returns object — wrap; cast happens only on the bytes path.
			var wrapper = new AssetRequestCallback((rid, req, data, success, error) =>
			{
				byte[] bytes = null;
				if (success)
				{
					var raw = data as byte[];
					// An empty or missing payload is passed on as null with success false, even
					// when the request reported success.
					if (raw != null && raw.Length > 0) bytes = raw;
				}
				try { callback?.Invoke(rid, req, bytes, bytes != null && bytes.Length > 0, error); }
				catch (Exception ex) { LogUserAction("CALLBACK_ERROR", $"Error invoking thumbnail bytes callback for {rid}: {ex.Message}"); }
			});
			return RequestAsset(requestId, RequestType.Thumbnail, catalogUid, assetPath, wrapper, priority, sourceFile, sourceLine);
		}
		
		/// <summary>
		/// Request an asset as bytes and await the result.
		/// The subscription is cancelled once the wait ends.
		/// </summary>
		public async Task<byte[]> RequestBytesAndWaitAsync(
			string catalogUid,
			string path,
			RequestPriority priority = RequestPriority.Medium,
			CancellationToken cancellationToken = default,
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
		{
			if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(path))
			{
				DLogger.LogError(this, "[LibraryDataManager] RequestBytesAndWaitAsync: invalid catalogUid/path", nameof(RequestBytesAndWaitAsync), "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 903);
				return null;
			}
			if (string.Equals(path, FOLDERS_MANIFEST_FILENAME, StringComparison.OrdinalIgnoreCase))
			{
				DLogger.LogError(
					this,
					$"[LibraryDataManager] RequestBytesAndWaitAsync: {FOLDERS_MANIFEST_FILENAME} must be requested via RequestFolderManifestAndWaitAsync",
					nameof(RequestBytesAndWaitAsync),
					"/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs",
					908);
				return null;
			}

			// The callback can fire synchronously inside RequestBytes on a cache hit. Running
			// continuations asynchronously keeps the awaiting code from running inside that
			// callback.
			var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			var requestId = Guid.NewGuid().ToString();
			var ctr = default(CancellationTokenRegistration);
			if (cancellationToken.CanBeCanceled)
			{
				// Cancelling the token completes the wait as cancelled. The finally still cancels
				// the subscription.
				ctr = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
			}

			long subscriptionHandle = 0;
			try
			{
				// The result may already be set before RequestBytes returns, so the handle is only
				// captured afterwards for cleanup.
				var (_, handle) = RequestBytes(requestId, catalogUid, path, (rid, cat, p, data, ok, err) =>
				{
					if (!ok)
					{
						DLogger.LogWarning(this, $"[LibraryDataManager] RequestBytesAndWaitAsync failed: catalogUid='{catalogUid}' path='{path}' err='{err}'", nameof(RequestBytesAndWaitAsync), "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 928);
						tcs.TrySetResult(null);
						return;
					}
					tcs.TrySetResult(data);
				}, priority, sourceFile, sourceLine);
				subscriptionHandle = handle; // Capture handle for cancellation

				var bytes = await tcs.Task;
				return bytes;
			}
			finally
			{
				// IMPORTANT: Always cancel the request since the caller's waiting - they've either got their answer
				// (success), been cancelled, or are no longer interested. Either way, the LDMRequest is done.
				if (subscriptionHandle != 0)
				{
					try
					{
						CancelRequest(subscriptionHandle);
					}
					catch (Exception cancelEx)
					{
						DLogger.LogWarning(this, $"[LibraryDataManager] RequestBytesAndWaitAsync: Error cancelling subscription handle {subscriptionHandle}: {cancelEx.Message}", nameof(RequestBytesAndWaitAsync), "/Users/runner/work/dorrovan-monorepo/dorrovan-monorepo/lib/WelroToLib/DORROVANShared/Data/LibraryDataManager.cs", 951);
					}
				}
				
				// Disposing a default registration does nothing, so this is fine when the token
				// could not be cancelled.
				ctr.Dispose();
			}
		}
	}
}
