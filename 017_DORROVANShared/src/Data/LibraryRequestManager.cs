/*
 * Queues keyed library requests, runs them in priority order under two concurrency lanes, and
 * keeps counters and a short history for diagnostics. RequestAsync adds a new request to the
 * pending map, or joins an existing pending or active request with the same id. A background loop
 * started by the constructor moves the most urgent pending request into the active map and hands
 * it to ProcessSingleRequestAsync. That worker waits on its lane's semaphore, executes the
 * request, records the outcome and removes it from the active map. Both maps, the counters and the
 * completed history are shared between callers and worker tasks and are only touched under
 * m_RequestLock, and Dispose stops the loop and completes still-pending requests as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Manages and orders requests from multiple Library sessions.
    /// Provides priority-based request handling, deduplication, and concurrency control.
    /// </summary>
    public class LibraryRequestManager : IDisposable
    {
        /// <summary>
        /// Requests the processing loop has taken from the pending map, keyed by id. An entry is
        /// added before its worker holds a semaphore slot, so this map also contains requests still
        /// waiting for a lane. The worker's finally block removes the entry.
        /// </summary>
        private readonly Dictionary<string, LibraryRequest> m_ActiveRequests = new();
        /// <summary>
        /// Requests queued by RequestAsync and not yet dispatched. RequestAsync checks both maps
        /// before adding, so a second call with the same id joins the existing entry instead of
        /// creating another.
        /// </summary>
        private readonly Dictionary<string, LibraryRequest> m_PendingRequests = new();
        /// <summary>
        /// Guards both request maps, the three counters and m_CompletedRequests; every read and
        /// write of them in this class happens inside this lock.
        /// </summary>
        private readonly object m_RequestLock = new();
        private readonly LibraryLoadingConfig m_Config;
        /// <summary>
        /// Cancelled by Dispose. Its token stops the processing loop and is passed to every worker,
        /// where it also aborts a pending wait for a semaphore slot.
        /// </summary>
        private readonly CancellationTokenSource m_CancellationTokenSource = new();
        /// <summary>
        /// General lane: bounds how many requests with a priority below High execute at once.
        /// </summary>
        private readonly SemaphoreSlim m_ConcurrencyLimiter;
        /// <summary>
        /// Separate semaphore for high-priority requests (Critical + High).
        /// Prevents high-priority requests from being blocked by low-priority ones.
        /// </summary>
        private readonly SemaphoreSlim m_HighPriorityConcurrencyLimiter;
        /// <summary>
        /// Created by the constructor and running until the token is cancelled; Dispose waits
        /// briefly for it.
        /// </summary>
        private Task m_ProcessingTask;
        private bool m_IsDisposed;
        
        // Statistics
        private int m_TotalRequestsProcessed;
        private int m_TotalRequestsFailed;
        private int m_TotalRequestsCancelled;
        
        // Event logging
        private readonly List<LibraryRequest> m_CompletedRequests = new();
        /// <summary>
        /// Cap on m_CompletedRequests. When the 51st entry is added, the oldest is removed, so the
        /// history holds the last 50 finished requests of any outcome.
        /// </summary>
        private const int MAX_COMPLETED_REQUESTS_TO_TRACK = 50;
        
        // Global request counter for consistent numbering
        private static int s_GlobalRequestNumber = 0;

        // Events
        public event Action<LibraryRequest> OnRequestCompleted;
        /// <summary>
        /// Raised on the worker task after a lane slot is held and before execution, so a slow
        /// handler delays the request while it keeps that slot.
        /// </summary>
        public event Action<LibraryRequest> OnRequestStarted;

        /// <summary>
        /// Starts the processing loop immediately, so requests can be submitted as soon as
        /// construction returns.
        /// </summary>
        public LibraryRequestManager(LibraryLoadingConfig config = null)
        {
            m_Config = config ?? LibraryLoadingConfig.CreateDefault();
            m_Config.Validate();

            // Initial and maximum counts are equal, so each lane starts with every slot free.
            m_ConcurrencyLimiter = new SemaphoreSlim(m_Config.MaxConcurrentRequests, m_Config.MaxConcurrentRequests);
            // High-priority limiter allows at least MaxHighPriorityRequests concurrently
            m_HighPriorityConcurrencyLimiter = new SemaphoreSlim(m_Config.MaxHighPriorityRequests, m_Config.MaxHighPriorityRequests);

            // Start processing task
            m_ProcessingTask = ProcessRequestsAsync(m_CancellationTokenSource.Token);
            
            DLogger.Log(this, $"[LibraryRequestManager] Initialized with MaxConcurrent={m_Config.MaxConcurrentRequests}, MaxHighPriority={m_Config.MaxHighPriorityRequests}");
        }

        /// <summary>
        /// Submit a request with specified priority. Returns existing task if already pending/active.
        /// </summary>
        public async Task<T> RequestAsync<T>(
            string requestId,
            RequestPriority priority,
            Func<CancellationToken, Task<T>> requestFunc,
            CancellationToken cancellationToken = default,
            string description = null,
            string reason = null)
        {
            if (m_IsDisposed)
                throw new ObjectDisposedException(nameof(LibraryRequestManager));

            if (string.IsNullOrEmpty(requestId))
                throw new ArgumentException("Request ID cannot be null or empty", nameof(requestId));

            if (requestFunc == null)
                throw new ArgumentNullException(nameof(requestFunc));

            // Wrap typed function to work with generic LibraryRequest
            async Task<object> wrappedRequestFunc(CancellationToken ct) => await requestFunc(ct);

            LibraryRequest request;
            // Lookup and insertion share one lock, so two callers with the same id cannot both
            // create a request.
            lock (m_RequestLock)
            {
                // Check if request is already active or pending
                if (m_ActiveRequests.TryGetValue(requestId, out var existingActiveRequest))
                {
                    // Joining an existing request ignores this call's priority, function, token,
                    // description and reason; only the first caller's values apply.
                    DLogger.Log(this, $"[LibraryRequestManager] Request '{requestId}' already active, returning existing task");
                    request = existingActiveRequest;
                }
                else if (m_PendingRequests.TryGetValue(requestId, out var existingPendingRequest))
                {
                    DLogger.Log(this, $"[LibraryRequestManager] Request '{requestId}' already pending, returning existing task");
                    request = existingPendingRequest;
                }
                else
                {
                    // INCREMENT AND GET: Consistent numbering from creation to completion
                    int assignedNumber = Interlocked.Increment(ref s_GlobalRequestNumber);
                    
                    // Create new request with assigned number
                    request = new LibraryRequest(requestId, priority, wrappedRequestFunc, cancellationToken, description, reason, assignedNumber);
                    // The number comes from a static counter shared by every manager instance, and
                    // m_RequestLock only covers this instance, so Interlocked keeps numbers unique
                    // across instances. Once in the map, the loop may dispatch the request at
                    // once.
                    m_PendingRequests[requestId] = request;
                    
                    DLogger.Log(this, $"[LibraryRequestManager] QUEUED #{assignedNumber}: '{requestId}' | Priority: {priority} | Reason: {reason ?? "Not specified"}");
                }
            }

            // Awaiting outside the lock lets the loop and other callers proceed. The result
            // arrives as object and is cast back to T, so callers sharing an id must use the same
            // T, or the cast throws InvalidCastException.
            return (T)(await request.GetTask());
        }

        /// <summary>
        /// Cancel a specific request
        /// </summary>
        public bool CancelRequest(string requestId)
        {
            // Removing a pending entry under the lock means the loop never dispatches it, and
            // MarkCancelled completes it as cancelled. Neither the counters nor OnRequestCompleted
            // are touched. For an active id this method only logs and returns true, leaving the
            // running request alone. An unknown id returns false.
            lock (m_RequestLock)
            {
                // Check pending requests first
                if (m_PendingRequests.TryGetValue(requestId, out var pendingRequest))
                {
                    m_PendingRequests.Remove(requestId);
                    pendingRequest.MarkCancelled();
                    DLogger.Log(this, $"[LibraryRequestManager] Cancelled pending request '{requestId}'");
                    return true;
                }

                // Note: Active requests use the global cancellation token, so we can't cancel individual ones easily
                if (m_ActiveRequests.ContainsKey(requestId))
                {
                    DLogger.Log(this, $"[LibraryRequestManager] Request '{requestId}' is active and will be cancelled by its token");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// SECURITY: Clear all pending and active requests for security purposes
        /// </summary>
        public void ClearAllRequests()
        {
            lock (m_RequestLock)
            {
                DLogger.LogWarning(this, "[LibraryRequestManager] SECURITY: Clearing all requests");
                
                // Counts are taken before clearing so the log reports what was dropped. Only
                // pending requests are marked cancelled. Active entries leave the map but their
                // workers keep running, and each worker's later Remove of its id finds nothing.
                // The cancelled counter is not incremented here.
                var pendingCount = m_PendingRequests.Count;
                var activeCount = m_ActiveRequests.Count;
                var completedCount = m_CompletedRequests.Count;
                
                // Cancel all pending requests
                foreach (var request in m_PendingRequests.Values)
                {
                    request.MarkCancelled();
                }
                
                m_PendingRequests.Clear();
                m_ActiveRequests.Clear();
                m_CompletedRequests.Clear();
                
                DLogger.LogWarning(this, $"[LibraryRequestManager] SECURITY CLEARED: Pending={pendingCount}, Active={activeCount}, Completed={completedCount}");
            }
        }

        /// <summary>
        /// Get current statistics
        /// </summary>
        public RequestManagerStats GetStats()
        {
            // Built under the lock so all counts come from one moment. AvailableConcurrentSlots
            // covers the general lane only; the high lane is reported separately.
            lock (m_RequestLock)
            {
                return new RequestManagerStats
                {
                    TotalRequestsProcessed = m_TotalRequestsProcessed,
                    TotalRequestsFailed = m_TotalRequestsFailed,
                    TotalRequestsCancelled = m_TotalRequestsCancelled,
                    ActiveRequestsCount = m_ActiveRequests.Count,
                    PendingRequestsCount = m_PendingRequests.Count,
                    AvailableConcurrentSlots = m_ConcurrencyLimiter.CurrentCount,
                    AvailableHighPrioritySlots = m_HighPriorityConcurrencyLimiter.CurrentCount
                };
            }
        }

        /// <summary>
        /// Get straightforward count of active requests
        /// </summary>
        public int GetActiveRequestCount()
        {
            // Counts dispatched requests, including ones still waiting for a lane slot.
            lock (m_RequestLock)
            {
                return m_ActiveRequests.Count;
            }
        }



        /// <summary>
        /// Get detailed status of all requests for debugging
        /// </summary>
        public string GetDetailedStatus()
        {
            // The whole report is built while holding the lock, so submissions and dispatch wait
            // until formatting finishes.
            lock (m_RequestLock)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"REQUEST STATUS - Active: {m_ActiveRequests.Count}/{m_Config.MaxConcurrentRequests}, Pending: {m_PendingRequests.Count}, Processed: {m_TotalRequestsProcessed}");
                
                // Track active requests and their priorities
                if (m_ActiveRequests.Count > 0)
                {
                    sb.AppendLine("ACTIVE REQUESTS:");
                    // OrderBy on the enum lists the lowest value first, which is the most urgent,
                    // matching the loop's selection rule.
                    foreach (var request in m_ActiveRequests.Values.OrderBy(r => r.Priority))
                    {
                        var ageMs = request.Age.TotalSeconds;
                        // Total runs from creation, so it includes the time the request spent
                        // pending.
                        var totalAge = (DateTime.Now - request.CreatedAt).TotalSeconds;
                        sb.AppendLine($"  #{request.RequestNumber} {request.Id} | Priority: {request.Priority} | Reason: {request.Reason} | Running: {ageMs:F1}s | Total: {totalAge:F1}s");
                    }
                }
                
                // Show pending requests (top 5)
                if (m_PendingRequests.Count > 0)
                {
                    sb.AppendLine("PENDING REQUESTS:");
                    // At most five pending requests are shown, most urgent first. For example,
                    // with 8 pending, the footer line reads "... and 3 more pending requests".
                    var topPending = m_PendingRequests.Values.OrderBy(r => r.Priority).Take(5);
                    foreach (var request in topPending)
                    {
                        var waitTime = (DateTime.Now - request.CreatedAt).TotalSeconds;
                        sb.AppendLine($"  #{request.RequestNumber} {request.Id} | Priority: {request.Priority} | Reason: {request.Reason} | Waiting: {waitTime:F1}s");
                    }
                    if (m_PendingRequests.Count > 5)
                    {
                        sb.AppendLine($"  ... and {m_PendingRequests.Count - 5} more pending requests");
                    }
                }
                
                // Show recently completed requests
                if (m_CompletedRequests.Count > 0)
                {
                    sb.AppendLine("RECENT COMPLETED REQUESTS:");
                    // TakeLast keeps insertion order, so the oldest of the last ten completions
                    // prints first.
                    var recentCompleted = m_CompletedRequests.TakeLast(10).ToList();
                    foreach (var request in recentCompleted)
                    {
                        // A request with no CompletedAt shows 0 ms rather than a partial time.
                        var duration = request.CompletedAt.HasValue ? (request.CompletedAt.Value - request.CreatedAt).TotalMilliseconds : 0;
                        // Success is checked first, then cancellation; any other request is
                        // reported as FAIL.
                        var status = request.IsSuccessful ? "OK" : request.IsCancelled ? "CANCEL" : "FAIL";
                        sb.AppendLine($"  [{status}] #{request.RequestNumber} {request.Id} | Priority: {request.Priority} | Duration: {duration:F0}ms");
                    }
                }
                
                return sb.ToString();
            }
        }

        /// <summary>
        /// Main request processing loop
        /// </summary>
        private async Task ProcessRequestsAsync(CancellationToken cancellationToken)
        {
            // Each iteration dispatches at most one request and does not wait for it, so a backlog
            // drains into m_ActiveRequests without pauses. The lane semaphores, not this loop,
            // bound how many requests execute. Priority order only decides which of the requests
            // pending at the same moment is dispatched first.
            DLogger.Log(this, "[LibraryRequestManager] Processing task started");

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    LibraryRequest nextRequest = null;

                    lock (m_RequestLock)
                    {
                        // Find highest priority pending request
                        if (m_PendingRequests.Count > 0)
                        {
                            // Lower enum values are more urgent. The null check on the id makes
                            // the first entry win whatever this starting value is. Later entries
                            // replace it only when strictly more urgent, so among equal priorities
                            // the one the dictionary enumerates first is taken.
                            RequestPriority highestPriority = RequestPriority.Background;
                            string highestPriorityId = null;

                            foreach (var kvp in m_PendingRequests)
                            {
                                if (highestPriorityId == null || kvp.Value.Priority < highestPriority)
                                {
                                    highestPriority = kvp.Value.Priority;
                                    highestPriorityId = kvp.Key;
                                }
                            }

                            if (highestPriorityId != null)
                            {
                                // The move happens under the same lock, so the id is never absent
                                // from both maps and RequestAsync's duplicate check stays valid.
                                nextRequest = m_PendingRequests[highestPriorityId];
                                m_PendingRequests.Remove(highestPriorityId);
                                m_ActiveRequests[highestPriorityId] = nextRequest;
                            }
                        }
                    }

                    if (nextRequest != null)
                    {
                        // Process request in background
                        _ = ProcessSingleRequestAsync(nextRequest, cancellationToken);
                    }
                    else
                    {
                        // No requests available, wait a bit
                        await Task.Delay(100, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached when Dispose cancels the 100 ms idle delay.
                    DLogger.Log(this, "[LibraryRequestManager] Processing task cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    DLogger.LogError(this, $"[LibraryRequestManager] Error in processing loop: {ex.Message}");
                    // If the token is cancelled during this delay, the exception escapes this
                    // catch block rather than reaching the handler above. The loop task then ends
                    // as cancelled.
                    await Task.Delay(1000, cancellationToken); // Longer delay on error
                }
            }

            DLogger.Log(this, "[LibraryRequestManager] Processing task ended");
        }

        /// <summary>
        /// Process a single request with dual-lane concurrency control.
        /// High-priority requests (Critical + High) use a separate semaphore to prevent
        /// being blocked by low-priority requests.
        /// </summary>
        private async Task ProcessSingleRequestAsync(LibraryRequest request, CancellationToken globalCancellationToken)
        {
            SemaphoreSlim semaphoreToUse = null;
            
            try
            {
                // Dual-lane concurrency control based on priority
                // Critical and High priority requests use separate semaphore to prevent starvation
                bool isHighPriority = request.Priority <= RequestPriority.High;
                // Any priority at or below High in enum value goes to the high lane, and every
                // other priority goes to the general lane. A request only ever waits on one of
                // them.
                semaphoreToUse = isHighPriority ? m_HighPriorityConcurrencyLimiter : m_ConcurrencyLimiter;
                
                // Lane limits apply here, after the request is already listed as active.
                // Cancelling the global token ends this wait with OperationCanceledException,
                // handled below.
                await semaphoreToUse.WaitAsync(globalCancellationToken);

                // Started is marked only once a slot is held, so the queue wait measured next
                // covers both pending time and the wait for a lane.
                request.MarkStarted();
                OnRequestStarted?.Invoke(request);

                var queueWaitTime = DateTime.Now - request.CreatedAt;
                // GetActiveRequestCount takes the lock itself, and its count includes requests
                // still waiting on either lane.
                DLogger.Log(this, $"[LibraryRequestManager] STARTING #{request.RequestNumber}: '{request.Id}' | Priority: {request.Priority} | Reason: {request.Reason} | Active: {GetActiveRequestCount()}/{m_Config.MaxConcurrentRequests} | Queue wait: {queueWaitTime.TotalMilliseconds:F0}ms");

                var executionStartTime = DateTime.Now;
                // The outcome decides which path runs. A normal return counts as processed,
                // OperationCanceledException counts as cancelled, and any other exception counts
                // as failed.
                await request.ExecuteAsync();
                var executionTime = DateTime.Now - executionStartTime;

                var totalTime = DateTime.Now - request.CreatedAt;
                DLogger.Log(this, $"[LibraryRequestManager] COMPLETED #{request.RequestNumber}: '{request.Id}' | Priority: {request.Priority} | Total: {totalTime.TotalMilliseconds:F0}ms (Wait: {queueWaitTime.TotalMilliseconds:F0}ms + Exec: {executionTime.TotalMilliseconds:F0}ms)");

                // Update statistics
                lock (m_RequestLock)
                {
                    // Counter and history are updated together under the lock, so GetStats and
                    // GetDetailedStatus never see one change without the other.
                    m_TotalRequestsProcessed++;
                    m_CompletedRequests.Add(request);
                    // Keep only recent completed requests
                    if (m_CompletedRequests.Count > MAX_COMPLETED_REQUESTS_TO_TRACK)
                    {
                        // RemoveAt(0) drops the oldest entry. Since the list grows by one per
                        // finish, this keeps it at 50 after the check.
                        m_CompletedRequests.RemoveAt(0);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A request cancelled while waiting for a slot never ran, so it is completed here.
                if (!request.GetTask().IsCompleted)
                {
                    request.MarkCancelled();
                }
                var totalTime = DateTime.Now - request.CreatedAt;
                lock (m_RequestLock)
                {
                    m_TotalRequestsCancelled++;
                    m_CompletedRequests.Add(request);
                    // Keep only recent completed requests
                    if (m_CompletedRequests.Count > MAX_COMPLETED_REQUESTS_TO_TRACK)
                    {
                        m_CompletedRequests.RemoveAt(0);
                    }
                }
                DLogger.Log(this, $"[LibraryRequestManager] CANCELLED #{request.RequestNumber}: '{request.Id}' | After: {totalTime.TotalMilliseconds:F0}ms");
            }
            catch (Exception ex)
            {
                var totalTime = DateTime.Now - request.CreatedAt;
                lock (m_RequestLock)
                {
                    m_TotalRequestsFailed++;
                    m_CompletedRequests.Add(request);
                    // Keep only recent completed requests
                    if (m_CompletedRequests.Count > MAX_COMPLETED_REQUESTS_TO_TRACK)
                    {
                        m_CompletedRequests.RemoveAt(0);
                    }
                }
                DLogger.LogError(this, $"[LibraryRequestManager] FAILED #{request.RequestNumber}: '{request.Id}' | After: {totalTime.TotalMilliseconds:F0}ms | Error: {ex.Message}");
            }
            finally
            {
                // Release the correct semaphore based on priority
                semaphoreToUse?.Release();

                // Remove from active requests
                lock (m_RequestLock)
                {
                    // Until this removal, RequestAsync calls with the same id join this request;
                    // after it, they create a new one.
                    m_ActiveRequests.Remove(request.Id);
                }

                // Raised after the id is removed, for every outcome of a dispatched request.
                // Requests cancelled while still pending never reach this point.
                OnRequestCompleted?.Invoke(request);
            }
        }

        public void Dispose()
        {
            if (m_IsDisposed)
                return;

            DLogger.Log(this, "[LibraryRequestManager] Disposing...");

            // The flag is set first so RequestAsync rejects new work. Cancelling the token then
            // stops the loop and aborts workers waiting for a slot.
            m_IsDisposed = true;
            m_CancellationTokenSource?.Cancel();

            // Requests still queued will never be dispatched, so complete them as cancelled.
            lock (m_RequestLock)
            {
                foreach (var request in m_PendingRequests.Values)
                {
                    request.MarkCancelled();
                }
                m_PendingRequests.Clear();
            }

            // Wait for processing task to complete
            try
            {
                // Waits at most half a second. If the loop has not finished by then, disposal
                // continues anyway.
                m_ProcessingTask?.Wait(TimeSpan.FromSeconds(0.5));
            }
            catch (Exception ex)
            {
                // Wait throws AggregateException if the loop task ended cancelled or faulted, for
                // example when the 1000 ms error delay was cancelled. That is logged, not
                // rethrown.
                DLogger.LogWarning(this, $"[LibraryRequestManager] Error waiting for processing task: {ex.Message}");
            }

            m_ConcurrencyLimiter?.Dispose();
            m_HighPriorityConcurrencyLimiter?.Dispose();
            // The token source is disposed after the semaphores whose waits used its token.
            m_CancellationTokenSource?.Dispose();

            DLogger.Log(this, "[LibraryRequestManager] Disposed");
        }
    }

    /// <summary>
    /// Statistics for the RequestManager
    /// </summary>
    public class RequestManagerStats
    {
        public int TotalRequestsProcessed { get; set; }
        public int TotalRequestsFailed { get; set; }
        public int TotalRequestsCancelled { get; set; }
        public int ActiveRequestsCount { get; set; }
        public int PendingRequestsCount { get; set; }
        /// <summary>
        /// Values are copied once by GetStats and do not follow later changes in the manager.
        /// </summary>
        public int AvailableConcurrentSlots { get; set; }
        public int AvailableHighPrioritySlots { get; set; }

        /// <summary>
        /// Slots print as general lane then high lane, for example "Available Slots: 3/1".
        /// </summary>
        public override string ToString()
        {
            return $"Processed: {TotalRequestsProcessed}, Failed: {TotalRequestsFailed}, Cancelled: {TotalRequestsCancelled}, " +
                   $"Active: {ActiveRequestsCount}, Pending: {PendingRequestsCount}, " +
                   $"Available Slots: {AvailableConcurrentSlots}/{AvailableHighPrioritySlots}";
        }
    }
}
