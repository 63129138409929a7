using lanrovel.client.Common.Network;
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace lanrovel.client.CatalogsMgr
{
    /// <summary>
    /// Manages catalog asset tokens and access grants with automatic refresh and cleanup capabilities.
    /// This class tracks tokens and grants per catalog type, UID, and access level, refreshing them
    /// when needed based on expiration times and user activity.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <strong>Performance:</strong> a per-catalog-type coalescing queue collects cache-miss requests
    /// that arrive within a short window (default 100 ms) and issues a single
    /// <c>POST /catalog/v1/{catalogType}/tokens</c> for the batch, so a burst of N requests becomes
    /// one POST per catalog type. Outgoing batch POSTs are capped at two in flight, and transient
    /// <see cref="ApiException"/> failures are retried with exponential backoff and jitter.
    /// </para>
    /// </remarks>
    public class GrantsAndTokensMgr : IGrantsAndTokens, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IRestApiClient _rest;
        private readonly ILogin _login;
        private System.Threading.Timer? _cleanupTimer;
        private bool _isDisposed;

        // Dictionary structure: CatalogType -> (CatalogUid:AccessLevel -> ManagedAssetToken)
        private readonly Dictionary<string, Dictionary<string, ManagedAssetToken>> _assetsTokens = new();

        // Dictionary structure: CatalogType -> (CatalogUid:AccessLevel -> CatalogAccessGrant)
        private readonly Dictionary<string, Dictionary<string, CatalogAccessGrant>> _appliedGrants = new();

        // Locks for thread safety
        private readonly object _assetsTokensLock = new();

        // Configuration
        private readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// A cached token whose ValidUntil falls within this window of now is re-acquired by the
        /// cleanup timer; with the 5-minute timer period a token is seen at least once inside its
        /// last 10 minutes.
        /// </summary>
        private readonly TimeSpan _tokenRefreshThreshold = TimeSpan.FromMinutes(10);
        /// <summary>
        /// A recorded failure younger than this is returned as-is instead of asking the server
        /// again, so a failing UID is retried at most once every 3 minutes.
        /// </summary>
        private readonly TimeSpan _failedTokenRefreshThreshold = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Entries not read for 2 hours are dropped even if still valid; grants are not subject to
        /// this.
        /// </summary>
        private readonly TimeSpan _inactivityTimespan = TimeSpan.FromHours(2);

        /// <summary>
        /// How long to hold a freshly-enqueued request open for other concurrent requests
        /// to join the same batch.
        /// </summary>
        private readonly TimeSpan _batchWindow = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Largest item count sent in one POST; a batch of 250 goes out as chunks of 100, 100 and
        /// 50, one after another.
        /// </summary>
        private const int _maxBatchSize = 100;
        /// <summary>
        /// Retries after the first attempt, so up to 4 POSTs per chunk in total.
        /// </summary>
        private const int _maxBatchRetries = 3;
        private readonly TimeSpan _retryBaseDelay = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Batch POSTs in flight at once.
        /// </summary>
        private readonly SemaphoreSlim _batchHttpThrottle = new(2, 2);
        /// <summary>
        /// Shared Random is not thread-safe, so every use takes a lock on it.
        /// </summary>
        private readonly Random _jitter = new();

        // CatalogType -> pending batching state.
        private readonly object _pendingLock = new();
        private readonly Dictionary<string, PendingBatch> _pending = new();

        public GrantsAndTokensMgr(ILogger logger, IRestApiClient rest, ILogin login)
        {
            _logger = logger;
            _rest = rest;
            _login = login;
            // First run is one interval after construction, then every interval; the callback can
            // overlap a previous run if that one is still awaiting refreshes.
            _cleanupTimer = new System.Threading.Timer(CleanupAndRefreshTokens, null, _cleanupInterval, _cleanupInterval);
        }

        /// <inheritdoc/>
        /// <returns>The token string, or throws if the request fails.</returns>
        /// <exception cref="ApiException">Thrown when the request fails.</exception>
        public async Task<string> GetAssetToken(string catalogType, string catalogUid, string accessLevel = "ro")
        {
            // The lock covers only the cache lookup; the await below must run outside it because a
            // lock cannot span an await.
            lock(_assetsTokensLock)
            {
                var mToken = GetManaged(catalogType, catalogUid, accessLevel);
                if (mToken != null)
                    return mToken.Token.AssetToken;
            }
            // Two callers that miss at the same time both reach here; the batch queue collapses
            // them onto one task when they land in the same window.
            var res = await AcquireAssetToken(catalogType, catalogUid, accessLevel);
            // A cached failure also arrives here with a null Token, so back-off results surface to
            // the caller as an ApiException carrying the stored code.
            if (res.Token != null)
                return res.Token.AssetToken;
            //some serious error happened, throw the API exception
            throw new ApiException(res.LastErrorCode, "Failed to acquire a Token");
        }
        /// <summary>
        /// Sets or replaces the asset token for a specific catalog type, UID, and the token's access level.
        /// </summary>
        /// <param name="catalogType">The type of catalog.</param>
        /// <param name="catalogUid">The unique identifier of the catalog entry.</param>
        /// <param name="token">The asset token to set.</param>
        public void SetCatalogAssetToken(string catalogType, string catalogUid, CatalogAssetToken token)
        {
            // The key uses the token's own access level, so an "rw" token set here also serves
            // later "ro" lookups through the fallback chain.
            SetManagedToken(catalogType, catalogUid, token.AccessLevel, new ManagedAssetToken() { Token = token });
        }

        /// <summary>
        /// Grants are stored under the same lock as tokens.
        /// </summary>
        public void ApplyGrant(CatalogAccessGrant grant)
        {
            if(grant is null)
                return;
            // Keys are "uid:level"; a UID containing ':' yields a key the refresh pass cannot
            // split back into two parts and so never refreshes.
            var key = grant.CatalogUid + ":" + grant.AccessLevel;
            var catalogType = grant.CatalogType;
            lock (_assetsTokensLock)
            {
                if(!_appliedGrants.ContainsKey(catalogType))
                    _appliedGrants[catalogType] = new Dictionary<string, CatalogAccessGrant>();
                _appliedGrants[catalogType][key] = grant;
            }
        }

        public CatalogAccessGrant? GetGrantToken(string catalogType, string catalogUid, string accessLevel = "ro")
        {
            var key = catalogUid + ":" + accessLevel;
            lock (_assetsTokensLock)
            {
                if (_appliedGrants.TryGetValue(catalogType, out var typeGrants) &&
                    typeGrants.TryGetValue(key, out var grant) &&
                    !String.IsNullOrEmpty(grant.GrantToken))
                {
                    // ValidUntil is in Unix seconds; a grant valid until exactly now is still
                    // returned.
                    if (grant.ValidUntil < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    {
                        _logger.LogInformation("Grant for {CatalogType}/{CatalogUid} is expired. It will not be included in the Refresh Request.", catalogType, catalogUid);
                        typeGrants.Remove(key); //cleanup proactively
                        //ro grants can inherit rw and adm grants
                    }
                    else
                    {
                        return grant;
                    }
                }
            }
            //look for RW grant for RO request and ADM grant for RW
            if (accessLevel == "ro")
                return GetGrantToken(catalogType, catalogUid, "rw");
            else if (accessLevel == "rw")
                return GetGrantToken(catalogType, catalogUid, "adm");
            else
                return null;
        }
        /// <summary>
        /// Must be called with _assetsTokensLock held. A hit stamps LastAccessed, which keeps the
        /// entry alive past the inactivity sweep. Lookup falls back ro -&gt; rw -&gt; adm, so a
        /// stronger token satisfies a weaker request.
        /// </summary>
        private ManagedAssetToken? GetManaged(string catalogType, string catalogUid, string accessLevel)
        {
            var key = catalogUid + ":" + accessLevel;
            // Entries holding only a recorded failure have a null Token and are skipped here, so
            // they never count as hits.
            if (_assetsTokens.TryGetValue(catalogType, out var typeTokens) &&
                typeTokens.TryGetValue(key, out var mToken) &&
                mToken.Token != null)
            {
                //this is a hit
                mToken.LastAccessed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return mToken;
            }
            //look for RW token for RO request and ADM token for RW
            if (accessLevel == "ro")
                return GetManaged(catalogType, catalogUid, "rw");
            else if (accessLevel == "rw")
                return GetManaged(catalogType, catalogUid, "adm");
            else
                return null;
        }



        /// <summary>
        /// Acquires an asset token from the server through the batching queue.
        /// Returns a failed result right away when the user is not authenticated or
        /// when a recent failure for the same token is still within the back-off threshold.
        /// </summary>
        /// <param name="catalogType">The type of catalog.</param>
        /// <param name="catalogUid">The unique identifier of the catalog entry.</param>
        /// <param name="accessLevel">The desired access level for the token.</param>
        /// <returns>The managed asset token, carrying an error code if acquisition fails.</returns>
        private Task<ManagedAssetToken> AcquireAssetToken(string catalogType, string catalogUid, string accessLevel)
        {
            // Unauthenticated calls never reach the queue or the cache; the 401 result is returned
            // without being stored.
            if (!_login.IsAuthenticated())
            {
                _logger.LogDebug("Skipping token refresh for {CatalogType}/{CatalogUid}/{AccessLevel} - user not authenticated", catalogType, catalogUid, accessLevel);
                return Task.FromResult(new ManagedAssetToken() { LastErrorCode = 401, LastErrorTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            }

            // Check if we have a recent failure for this token to avoid hammering the server
            var key = catalogUid + ":" + accessLevel;
            ManagedAssetToken? failedToken = null;
            lock (_assetsTokensLock)
                if (_assetsTokens.TryGetValue(catalogType, out var typeTokens))
                    typeTokens.TryGetValue(key, out failedToken);
            if (failedToken != null && failedToken.LastErrorCode != 0)
            {
                // Example: a failure at t=1000 blocks new attempts until t=1180 (1000 + 180 s).
                var accessTimeThreshold = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _failedTokenRefreshThreshold.TotalSeconds;
                // If the last failure was recent (within the threshold), don't try again yet
                if (failedToken.LastErrorTime > accessTimeThreshold)
                {
                    _logger.LogDebug("Skipping token refresh for {CatalogType}/{CatalogUid}/{AccessLevel} due to recent failure (ErrorCode: {ErrorCode})",
                        catalogType, catalogUid, accessLevel, failedToken.LastErrorCode);
                    // The stored failure object itself is returned, so every caller inside the
                    // back-off window sees the same code and time.
                    return Task.FromResult(failedToken);
                }
            }

            // Cache miss (or a stale failure): join the per-catalog-type batch and await our slot
            _logger.LogDebug("Queuing token acquisition for {CatalogType}/{CatalogUid}/{AccessLevel}", catalogType, catalogUid, accessLevel);
            return EnqueueForBatch(catalogType, catalogUid, accessLevel);
        }

        /// <summary>
        /// Adds a token request to the pending batch for its catalog type. The first request
        /// to arrive schedules a flush after <see cref="_batchWindow"/>; any other requests for
        /// the same catalog type that arrive inside that window ride along in the same POST.
        /// </summary>
        private Task<ManagedAssetToken> EnqueueForBatch(string catalogType, string catalogUid, string accessLevel)
        {
            var key = catalogUid + ":" + accessLevel;
            PendingTokenRequest pendingItem;
            bool scheduleFlush = false;

            lock (_pendingLock)
            {
                // The batch object stays in _pending after flushing and is reused by the next
                // window.
                if (!_pending.TryGetValue(catalogType, out var batch))
                {
                    batch = new PendingBatch();
                    _pending[catalogType] = batch;
                }

                // De-dupe: a second request for the same UID/AccessLevel shares the first one's task
                if (batch.Items.TryGetValue(key, out var existing))
                    return existing.Tcs.Task;

                pendingItem = new PendingTokenRequest
                {
                    CatalogType = catalogType,
                    CatalogUid = catalogUid,
                    AccessLevel = accessLevel,
                    Grant = GetGrantToken(catalogType, catalogUid, accessLevel)?.GrantToken
                };
                batch.Items[key] = pendingItem;

                // Only the first request of a window schedules a flush; later ones rely on it.
                if (!batch.FlushScheduled)
                {
                    batch.FlushScheduled = true;
                    scheduleFlush = true;
                }
            }

            // The flush is started outside the lock and not awaited, so the caller gets its task
            // back at once.
            if (scheduleFlush)
                _ = FlushAfterDelay(catalogType);

            return pendingItem.Tcs.Task;
        }

        private async Task FlushAfterDelay(string catalogType)
        {
            try
            {
                await Task.Delay(_batchWindow);
            }
            catch (Exception)
            {
                // A failed delay must not strand the batch: fall through and flush now
            }
            // The batch is emptied under the lock before the POST, so requests arriving during the
            // POST open a new window and a new flush.
            await FlushPending(catalogType);
        }

        private async Task FlushPending(string catalogType)
        {
            List<PendingTokenRequest> toProcess;
            lock (_pendingLock)
            {
                if (!_pending.TryGetValue(catalogType, out var batch) || batch.Items.Count == 0)
                {
                    // When the type has no entry, batch is null here, hence the check.
                    if (batch != null)
                        batch.FlushScheduled = false;
                    return;
                }
                toProcess = batch.Items.Values.ToList();
                batch.Items.Clear();
                batch.FlushScheduled = false;
            }

            // Disposal does not wait for in-flight flushes; this check only stops flushes that
            // start afterwards.
            if (_isDisposed)
            {
                // Shutting down — never issue a POST from a timer callback racing Dispose()
                FailChunk(toProcess, 401);
                return;
            }

            // The server request set is capped; oversized batches split into ordered chunks
            for (int offset = 0; offset < toProcess.Count; offset += _maxBatchSize)
            {
                var chunk = toProcess.GetRange(offset, Math.Min(_maxBatchSize, toProcess.Count - offset));
                // Chunks are sent one at a time, so a large batch holds at most one throttle slot
                // at a time.
                await ProcessBatchChunk(catalogType, chunk);
            }
        }

        /// <summary>
        /// Issues one batch POST for a chunk of waiters and publishes per-item results,
        /// failing every waiter deterministically when the batch POST does not succeed.
        /// </summary>
        private async Task ProcessBatchChunk(string catalogType, List<PendingTokenRequest> chunk)
        {
            var endpoint = $"/catalog/v1/{catalogType}/tokens";
            try
            {
                var request = new CatalogAssetTokenBatchRequest
                {
                    Items = chunk.Select(p => new CatalogAssetTokenRequestItem
                    {
                        Uid = p.CatalogUid,
                        AccessLevel = p.AccessLevel,
                        Grant = p.Grant
                    }).ToList()
                };

                var response = await SendBatchWithRetry(endpoint, request);

                if (response != null && response.Success && response.Data != null)
                {
                    // Results are matched by "uid:level", not by position; a later duplicate in
                    // the response overwrites an earlier one.
                    var byKey = new Dictionary<string, CatalogAssetTokenResult>();
                    foreach (var r in response.Data.Results)
                        byKey[r.Uid + ":" + r.AccessLevel] = r;

                    foreach (var p in chunk)
                    {
                        ManagedAssetToken managed;
                        if (byKey.TryGetValue(p.CatalogUid + ":" + p.AccessLevel, out var result) &&
                            result.Token != null)
                        {
                            managed = new ManagedAssetToken { Token = result.Token };
                        }
                        else
                        {
                            // A missing result, or one with no token and error code 0, is recorded
                            // as 400 so back-off applies to it.
                            var code = (result != null && result.ErrorCode != 0) ? result.ErrorCode : 400;
                            managed = new ManagedAssetToken
                            {
                                LastErrorCode = code,
                                LastErrorTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                            };
                        }
                        // The cache is written before the waiter is released, so a caller resuming
                        // on the task finds the entry already stored.
                        SetManagedToken(p.CatalogType, p.CatalogUid, p.AccessLevel, managed);
                        // TrySetResult is used because Dispose may already have completed this
                        // task.
                        p.Tcs.TrySetResult(managed);
                    }
                    return;
                }

                // A null response, or one that is not successful or carries no data, fails the
                // whole chunk with a single code.
                FailChunk(chunk, response?.ErrorCode ?? 400);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error acquiring batch asset tokens for {CatalogType} ({Count} items): {Message}",
                    catalogType, chunk.Count, ex.Message);
                // Fail every waiter immediately rather than leaving them to hang
                FailChunk(chunk, ex is ApiException apiEx ? apiEx.ErrorCode : 400);
            }
        }

        /// <summary>Fails every waiter of a chunk and records the failure so retries back off.</summary>
        private void FailChunk(List<PendingTokenRequest> chunk, int errorCode)
        {
            foreach (var p in chunk)
            {
                var failed = new ManagedAssetToken
                {
                    LastErrorCode = errorCode,
                    LastErrorTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                // Record the failure
                SetManagedToken(p.CatalogType, p.CatalogUid, p.AccessLevel, failed);
                // The waiter gets a result, not an exception; GetAssetToken converts it into an
                // ApiException.
                p.Tcs.TrySetResult(failed);
            }
        }

        /// <summary>
        /// Sends the batch POST, bounded by in-flight capacity, retrying transient failures
        /// with exponential backoff and jitter. The capacity slot is released for each backoff
        /// wait, so a sick batch request cannot hold up the whole queue.
        /// </summary>
        private async Task<ApiResponse<CatalogAssetTokenBatchResponse>?> SendBatchWithRetry(
            string endpoint, CatalogAssetTokenBatchRequest request)
        {
            // Serialized once and re-sent unchanged on every attempt.
            var payload = SnakeSerializer.Serialize(request);
            for (int attempt = 1; ; attempt++)
            {
                await _batchHttpThrottle.WaitAsync();
                try
                {
                    var response = await _rest.Post<CatalogAssetTokenBatchResponse>(endpoint, payload, _login.AccessToken());
                    // A definitive negative is not retried
                    if (response != null && (response.Success || !IsTransient(response.ErrorCode)))
                        return response;
                    // After the last retry the transient failure response is returned rather than
                    // thrown.
                    if (attempt > _maxBatchRetries)
                        return response;
                }
                catch (Exception ex)
                {
                    // Non-API exceptions are classified with code 0.
                    if (!IsTransient(ex is ApiException apiEx ? apiEx.ErrorCode : 0) || attempt > _maxBatchRetries)
                        throw;
                }
                finally
                {
                    // The slot is released before the backoff delay so waiting retries do not
                    // block other batches.
                    _batchHttpThrottle.Release();
                }

                // Attempt 1 waits about 200 ms, attempt 2 about 400 ms, attempt 3 about 800 ms,
                // each scaled by 0.5–1.5.
                await Task.Delay(BackoffDelay(attempt));
            }
        }

        /// <summary>
        /// Retry/backoff policy: delegates to the shared transient-failure classifier.
        /// </summary>
        private static bool IsTransient(int code) => TransientFailure.IsRetryableStatus(code);

        /// <summary>Exponential backoff with jitter: roughly 200 ms, 400 ms, 800 ms (+-50 %).</summary>
        private TimeSpan BackoffDelay(int attempt)
        {
            // Example: attempt 3 gives 200 * 2^2 = 800 ms, then 400–1200 ms after jitter.
            var baseMs = _retryBaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
            double jitter;
            lock (_jitter)
                jitter = 0.5 + _jitter.NextDouble(); // 0.5x – 1.5x
            return TimeSpan.FromMilliseconds(baseMs * jitter);
        }

        /// <summary>
        /// Sets or updates the asset token for a specific catalog type, UID, and access level combination.
        /// </summary>
        /// <param name="catalogType">The type of catalog.</param>
        /// <param name="catalogUid">The unique identifier of the catalog entry.</param>
        /// <param name="accessLevel">The access level.</param>
        /// <param name="token">The managed asset token to set.</param>
        private void SetManagedToken(string catalogType, string catalogUid, string accessLevel, ManagedAssetToken token)
        {
            lock (_assetsTokensLock)
            {
                if (!_assetsTokens.ContainsKey(catalogType))
                    _assetsTokens[catalogType] = new Dictionary<string, ManagedAssetToken>();

                var key = catalogUid + ":" + accessLevel;
                // A failure does not displace a token that is still valid.
                if (token.Token == null &&
                    _assetsTokens[catalogType].TryGetValue(key, out var current) &&
                    current.Token != null &&
                    current.Token.ValidUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return;
                _assetsTokens[catalogType][key] = token;
            }
        }

        /// <summary>
        /// Timer callback that performs periodic cleanup and token refresh operations.
        /// Removes expired entries and proactively refreshes tokens that are close to expiration.
        /// </summary>
        /// <param name="state">Timer state (unused).</param>
        private async void CleanupAndRefreshTokens(object? state)
        {
            if (_isDisposed)
                return;
            try
            {
                RemoveExpiredEntries();
                // Expired and inactive entries are removed first so they are not refreshed.
                await RefreshSoonExpiringTokens();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error during periodic cleanup and refresh: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Refreshes tokens that are close to expiration to prevent access interruption.
        /// Identifies tokens expiring within the refresh threshold and attempts to refresh them.
        /// </summary>
        private async Task RefreshSoonExpiringTokens()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Refresh window: example now=1000 selects tokens with 1000 < ValidUntil < 1600.
            var refreshThreshold = now + (long)_tokenRefreshThreshold.TotalSeconds;

            var refreshTasks = new List<Task>();

            List<(string, List<KeyValuePair<string, ManagedAssetToken>>)> snapshot;
            lock (_assetsTokensLock)
                snapshot = _assetsTokens.Select(t => (t.Key, t.Value.ToList())).ToList();
            foreach (var (catalogType, tokens) in snapshot)
            {
                foreach (var kvp in tokens)
                {
                    var key = kvp.Key;
                    var mToken = kvp.Value;

                    if (mToken.Token != null && mToken.Token.ValidUntil < refreshThreshold && mToken.Token.ValidUntil > now)
                    {
                        var parts = key.Split(':');
                        if (parts.Length == 2)
                        {
                            var cUid = parts[0];
                            var accessLevel = parts[1];

                            // A fresh result replaces the cached token when the batch completes; a
                            // failure leaves the still-valid token in place.
                            refreshTasks.Add(AcquireAssetToken(catalogType, cUid, accessLevel));
                            _logger.LogDebug("Scheduled refresh for soon-expiring token: {CatalogType}/{CatalogUid} ({AccessLevel})", catalogType, cUid, accessLevel);
                        }
                    }
                }
            }

            if (refreshTasks.Count > 0)
                await Task.WhenAll(refreshTasks);
        }

        /// <summary>
        /// Removes expired and inactive entries from the cache.
        /// Removes tokens that have expired or haven't been accessed for longer than the inactivity timespan.
        /// </summary>
        internal (int assetTokens, int grants) RemoveExpiredEntries()
        {
            var now = DateTimeOffset.UtcNow;
            var nowUnixTime = now.ToUnixTimeSeconds();
            int removedTokensCount = 0;
            int removedGrantsCount = 0;

            //Cleanup asset tokens first
            var inactivityThreshold = nowUnixTime - _inactivityTimespan.TotalSeconds;
            var emptyCatalogTypes = new List<string>();

            lock (_assetsTokensLock)
            {
                foreach (var catalogType in _assetsTokens.Keys.ToList())
                {
                    var typeTokens = _assetsTokens[catalogType];
                    var keysToRemove = new List<string>();

                    foreach (var kvp in typeTokens.ToList())
                    {
                        var key = kvp.Key;
                        var mToken = kvp.Value;

                        // Remove if token is expired
                        if (mToken.Token != null && mToken.Token.ValidUntil < nowUnixTime)
                        {
                            keysToRemove.Add(key);
                            removedTokensCount++;
                            _logger.LogInformation("Removing expired asset token for {CatalogType}/{Uid}", catalogType, key);
                        }
                        // Remove if not accessed for too long
                        else if (mToken.LastAccessed < inactivityThreshold)
                        {
                            keysToRemove.Add(key);
                            removedTokensCount++;
                            _logger.LogInformation("Removing inactive asset token for {CatalogType}/{Uid} (not accessed since {LastAccessed})", catalogType, key, DateTimeOffset.FromUnixTimeSeconds(mToken.LastAccessed));
                        }
                    }

                    // Remove expired tokens
                    foreach (var key in keysToRemove)
                    {
                        typeTokens.Remove(key);
                    }
                    // If no tokens left for this catalog type, schedule for removal
                    if (typeTokens.Count == 0)
                        emptyCatalogTypes.Add(catalogType);
                }
                // Clean up empty catalog types after iteration
                foreach (var catalogType in emptyCatalogTypes)
                {
                    _assetsTokens.Remove(catalogType);
                }
                // The list is reused for the grants pass, so it must be emptied between the two
                // passes.
                emptyCatalogTypes.Clear();

                //Cleanup grants. They won't be affected by the asset's inactivity timeout
                foreach (var catalogType in _appliedGrants.Keys.ToList())
                {
                    var typeGrants = _appliedGrants[catalogType];
                    var keysToRemove = new List<string>();

                    foreach (var kvp in typeGrants.ToList())
                    {
                        var key = kvp.Key;
                        var mGant = kvp.Value;

                        // Remove if token is expired
                        if (mGant.ValidUntil < nowUnixTime)
                        {
                            keysToRemove.Add(key);
                            removedGrantsCount++;
                            _logger.LogInformation("Removing expired grant for {CatalogType}/{Uid}", catalogType, key);
                        }
                    }

                    // Remove expired tokens
                    foreach (var key in keysToRemove)
                    {
                        typeGrants.Remove(key);
                    }
                    // If no tokens left for this catalog type, schedule for removal
                    if (typeGrants.Count == 0)
                        emptyCatalogTypes.Add(catalogType);
                }
                foreach (var catalogType in emptyCatalogTypes)
                {
                    _appliedGrants.Remove(catalogType);
                }
            }

            if (removedTokensCount > 0 || removedGrantsCount > 0)
            {
                _logger.LogDebug("Cleanup completed: removed {RemovedTokensCount} expired tokens and {RemovedGrantsCount} expired grants",
                    removedTokensCount, removedGrantsCount);
            }
            return (removedTokensCount, removedGrantsCount);
        }

        /// <summary>
        /// Disposes the token cache manager and cleans up resources.
        /// Stops the cleanup timer and clears all cached items.
        /// </summary>
        public void Dispose()
        {
            // Set first so timer callbacks and flushes starting afterwards back out.
            _isDisposed = true;
            if (_cleanupTimer != null)
            {
                _cleanupTimer.Dispose();
                _cleanupTimer = null;
            }

            // Release any waiters still parked in the batching queue
            lock (_pendingLock)
            {
                foreach (var batch in _pending.Values)
                {
                    foreach (var item in batch.Items.Values)
                    {
                        // Pending waiters get a 401 failure result, matching what FlushPending
                        // gives after disposal.
                        item.Tcs.TrySetResult(new ManagedAssetToken
                        {
                            LastErrorCode = 401,
                            LastErrorTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                        });
                    }
                    batch.Items.Clear();
                }
                _pending.Clear();
            }
            // A send still in progress may later call Release on this disposed semaphore.
            _batchHttpThrottle.Dispose();

            foreach (var typeTokens in _assetsTokens.Values)
            {
                typeTokens.Clear();
            }
            _assetsTokens.Clear();

            foreach (var typeGrants in _appliedGrants.Values)
            {
                typeGrants.Clear();
            }
            _appliedGrants.Clear();

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// One asset-token request waiting to ride a batch POST.
        /// </summary>
        private class PendingTokenRequest
        {
            public string CatalogType = "";
            public string CatalogUid = "";
            public string AccessLevel = "";
            public string? Grant;
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting callers from running inline inside
            /// TrySetResult, so the cache update loop is not blocked by them.
            /// </summary>
            public readonly TaskCompletionSource<ManagedAssetToken> Tcs =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Coalescing window for one catalog type. Repeat requests for the same UID/AccessLevel
        /// reuse the first request's <see cref="PendingTokenRequest.Tcs"/>.
        /// </summary>
        private class PendingBatch
        {
            public bool FlushScheduled;
            public readonly Dictionary<string, PendingTokenRequest> Items = new();
        }
    }
}
