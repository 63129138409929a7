using System;
using System.Threading;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Represents a library content request with priority information.
    /// </summary>
    public class LibraryRequest
    {
        /// <summary>
        /// Unique identifier for this request.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Number assigned at creation time, usable as a FIFO tie-breaker
        /// when two requests share the same priority.
        /// </summary>
        public int RequestNumber { get; }

        /// <summary>
        /// Priority level for this request (Critical, High, Medium, Low, Background).
        /// </summary>
        public RequestPriority Priority { get; }

        /// <summary>
        /// Function that performs the actual request.
        /// </summary>
        public Func<CancellationToken, Task<object>> RequestFunc { get; }

        /// <summary>
        /// Timestamp when this request was created.
        /// </summary>
        public DateTime CreatedAt { get; }

        /// <summary>
        /// Timestamp when this request was started execution.
        /// </summary>
        public DateTime? StartedAt { get; set; }

        /// <summary>
        /// Timestamp when this request was completed.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Cancellation token for this request.
        /// </summary>
        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Task completion source for async/await support.
        /// </summary>
        public TaskCompletionSource<object> CompletionSource { get; }

        /// <summary>
        /// Description of what this request is doing (for logging/debugging).
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Reason this request was triggered.
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Whether this request has started execution.
        /// </summary>
        public bool IsStarted => StartedAt.HasValue;

        /// <summary>
        /// Whether this request has completed.
        /// </summary>
        public bool IsCompleted => CompletedAt.HasValue;

        /// <summary>
        /// Whether this request completed successfully.
        /// </summary>
        public bool IsSuccessful => CompletionSource.Task.IsCompletedSuccessfully;

        /// <summary>
        /// Whether this request was cancelled.
        /// </summary>
        public bool IsCancelled => CompletionSource.Task.IsCanceled;

        /// <summary>
        /// Whether this request failed.
        /// </summary>
        public bool IsFaulted => CompletionSource.Task.IsFaulted;

        /// <summary>
        /// Age of this request, measured from its start (or creation if not started).
        /// </summary>
        public TimeSpan Age => DateTime.Now - (StartedAt ?? CreatedAt);

        /// <summary>
        /// Initialize a new library request.
        /// </summary>
        public LibraryRequest(
            string id,
            RequestPriority priority,
            Func<CancellationToken, Task<object>> requestFunc,
            CancellationToken cancellationToken = default,
            string description = null,
            string reason = null,
            int requestNumber = 0)
        {
            // A null id or request function is rejected at construction. A null description falls
            // back to the id, and a null reason gets a placeholder text.
            Id = id ?? throw new ArgumentNullException(nameof(id));
            RequestNumber = requestNumber;
            Priority = priority;
            RequestFunc = requestFunc ?? throw new ArgumentNullException(nameof(requestFunc));
            CancellationToken = cancellationToken;
            Description = description ?? id;
            Reason = reason ?? "No reason specified";
            // Request timestamps use local DateTime.Now, unlike the UTC strings in the library
            // data models, and Age is measured with the same clock.
            CreatedAt = DateTime.Now;
            // The completion source can be completed only once. A second call to any Mark method
            // except MarkStarted throws InvalidOperationException, although CompletedAt has
            // already been overwritten by then.
            CompletionSource = new TaskCompletionSource<object>();
        }

        /// <summary>
        /// Mark this request as started.
        /// </summary>
        public void MarkStarted()
        {
            StartedAt = DateTime.Now;
        }

        /// <summary>
        /// Mark this request as completed successfully.
        /// </summary>
        public void MarkCompleted(object result)
        {
            // CompletedAt is set before the task completes, so code resumed by awaiting the task
            // already sees IsCompleted as true.
            CompletedAt = DateTime.Now;
            CompletionSource.SetResult(result);
        }

        /// <summary>
        /// Mark this request as failed.
        /// </summary>
        public void MarkFailed(Exception exception)
        {
            CompletedAt = DateTime.Now;
            CompletionSource.SetException(exception);
        }

        /// <summary>
        /// Mark this request as cancelled.
        /// </summary>
        public void MarkCancelled()
        {
            CompletedAt = DateTime.Now;
            CompletionSource.SetCanceled();
        }

        /// <summary>
        /// Get the task that completes when this request is done.
        /// </summary>
        public Task<object> GetTask() => CompletionSource.Task;

        /// <summary>
        /// Get the task that completes when this request is done, typed.
        /// Throws if the request completed with a null result.
        /// </summary>
        public async Task<T> GetTask<T>()
        {
            var result = await CompletionSource.Task;
            // A null result is rejected explicitly, because unboxing null to a value-type T would
            // otherwise fail with a less descriptive exception.
            if (result == null)
                throw new InvalidOperationException(
                    $"LibraryRequest '{Id}' completed with a null result — cannot cast to {typeof(T).Name}");
            return (T)result;
        }

        /// <summary>
        /// Execute this request.
        /// </summary>
        public async Task ExecuteAsync()
        {
            try
            {
                MarkStarted();
                // Awaiting without ConfigureAwait resumes on the captured context, if there is
                // one.
                var result = await RequestFunc(CancellationToken);
                MarkCompleted(result);
            }
            catch (OperationCanceledException)
            {
                MarkCancelled();
                // The exception is rethrown after the task is completed, so the caller of
                // ExecuteAsync sees the failure as well as anyone awaiting GetTask.
                throw;
            }
            catch (Exception ex)
            {
                MarkFailed(ex);
                throw;
            }
        }

        /// <summary>
        /// Get a string representation of this request.
        /// </summary>
        public override string ToString()
        {
            var status = IsCompleted ? "Completed" : IsStarted ? "Running" : "Waiting";
            return $"LibraryRequest[{Id}] Priority={Priority}, Status={status}, Age={Age.TotalSeconds:F1}s";
        }
    }
}
