using DORROVAN.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data.Storage;

/// <summary>
/// Generic per-key data store: refcounted in-memory cache + write-behind
/// debounced persistence + per-key SemaphoreSlim serialization.
/// </summary>
public sealed class DataStore<T> : IDataStore<T> where T : class
{
    private sealed class Entry
    {
        public T? Instance;
        public int RefCount;
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public bool Dirty;
        public int Version;

        // Counts mutations the persist callback hasn't drained yet. The
        // bool `Dirty` flag can't express "1 mutation in flight + 1 fresh
        // mutation arrived" without losing the new mutation; this counter
        // lets PersistEntryAsync snapshot the count at write time and
        // decrement by that amount on success.
        public int DirtyMutations;
        public CancellationTokenSource? PersistCts;
        public Task? PersistTask;
        public DateTime PersistDeadlineUtc = DateTime.MinValue;

        public readonly TaskCompletionSource<T> LoadTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Func<string, Task<T>> _loader;
    private readonly Func<string, T, Task> _persister;
    private readonly TimeSpan _debounce;

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _entriesLock = new();

    public event Action<string, T, string?>? OnChanged;

    /// <summary>
    /// Construct a data store with caller-supplied loader/persister delegates.
    /// </summary>
    /// <param name="loader">Loads an entity from persistent storage by key. Invoked the first time <see cref="AcquireAsync"/> sees a key.</param>
    /// <param name="persister">Writes an entity back to persistent storage. Invoked from debounced background writes + <see cref="FlushAsync"/>.</param>
    /// <param name="debounce">Delay after the last <see cref="MutateAsync"/> before write-behind fires. Defaults to 500ms.</param>
    public DataStore(
        Func<string, Task<T>> loader,
        Func<string, T, Task> persister,
        TimeSpan? debounce = null)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _persister = persister ?? throw new ArgumentNullException(nameof(persister));
        // With no delay given, changes are written 500ms after the last eager mutation.
        _debounce = debounce ?? TimeSpan.FromMilliseconds(500);
    }

    public async Task<T> AcquireAsync(string key)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key required", nameof(key));

        bool isNewEntry;
        Entry entry;
        lock (_entriesLock)
        {
            if (!_entries.TryGetValue(key, out var existing))
            {
                existing = new Entry();
                _entries[key] = existing;
                isNewEntry = true;
            }
            else
            {
                isNewEntry = false;
            }
            // The count is taken under the dictionary lock, so a concurrent acquirer of a new key
            // finds the entry and waits on LoadTcs instead of loading twice.
            existing.RefCount++;
            entry = existing;
        }

        // Only the caller that created the entry runs the loader; every other caller awaits the
        // same load result.
        if (isNewEntry)
        {
            try
            {
                T loaded = await _loader(key).ConfigureAwait(false);
                if (loaded == null)
                {
                    var loaderEx = new InvalidOperationException(
                        $"[DataStore<{typeof(T).Name}>] loader returned null for key='{key}'");
                    FailLoadAndCleanup(key, entry, loaderEx);
                    throw loaderEx;
                }
                entry.Instance = loaded;
                entry.LoadTcs.SetResult(loaded);
                DLogger.Log(this, $"[{typeof(T).Name}Store] loaded key='{key}' refcount={entry.RefCount}");
            }
            catch (Exception ex) when (!entry.LoadTcs.Task.IsCompleted)
            {
                FailLoadAndCleanup(key, entry, ex);
                throw;
            }
        }
        else
        {
            try
            {
                return await entry.LoadTcs.Task.ConfigureAwait(false);
            }
            catch
            {
                // A waiter whose load failed gives back its own reference; the entry leaves the
                // dictionary when the last holder does, so a later AcquireAsync retries the load.
                lock (_entriesLock)
                {
                    entry.RefCount--;
                    if (entry.RefCount <= 0)
                        _entries.Remove(key);
                }
                throw;
            }
        }

        return entry.Instance!;
    }

    private void FailLoadAndCleanup(string key, Entry entry, Exception ex)
    {
        // TrySetException, because the null-result path calls this before the catch could call it
        // again.
        entry.LoadTcs.TrySetException(ex);
        lock (_entriesLock)
        {
            entry.RefCount--;
            if (entry.RefCount <= 0)
                _entries.Remove(key);
        }
    }

    public void Release(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (_entriesLock)
        {
            if (!_entries.TryGetValue(key, out var entry)) return;
            // With no eviction, the entry stays cached after release, and later MutateAsync, Peek
            // and FlushAsync calls still find it.
            entry.RefCount--;
            // Entries are not evicted when RefCount reaches zero.
        }
    }

    public Task MutateAsync(string key, Action<T> mutator, string? reason = null,
        TimeSpan? lazyDebounce = null)
        => MutateAsync(key, def => { mutator(def); return (object?)null; }, reason, lazyDebounce);

    public async Task<TResult> MutateAsync<TResult>(
        string key, Func<T, TResult> mutator, string? reason = null,
        TimeSpan? lazyDebounce = null)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key required", nameof(key));
        if (mutator == null) throw new ArgumentNullException(nameof(mutator));

        Entry entry;
        lock (_entriesLock)
        {
            // MutateAsync requires a prior AcquireAsync; for an entry whose load is still pending,
            // Instance is null when the mutator runs.
            if (!_entries.TryGetValue(key, out entry!))
                throw new InvalidOperationException(
                    $"[DataStore<{typeof(T).Name}>] MutateAsync on un-acquired key='{key}'. " +
                    $"Call AcquireAsync first.");
        }

        TResult result;
        await entry.Semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            result = mutator(entry.Instance!);
            entry.Dirty = true;
            entry.DirtyMutations++;
            DLogger.Log(this, $"[{typeof(T).Name}Store] mutate key='{key}' reason='{reason ?? "?"}' dirty-mutations={entry.DirtyMutations}");
        }
        finally
        {
            entry.Semaphore.Release();
        }

        // OnChanged outside the lock — subscribers re-acquire the store and
        // would deadlock otherwise. The Dirty+DirtyMutations bump above SURVIVES
        // even if a subscriber throws or needs re-entry.
        try { OnChanged?.Invoke(key, entry.Instance!, reason); }
        catch (Exception hookEx)
        {
            DLogger.LogWarning(this, $"[{typeof(T).Name}Store] OnChanged subscriber threw: {hookEx.Message}");
        }

        // Scheduled after listeners run, so the write is armed even when a listener throws.
        SchedulePersist(key, entry, lazyDebounce);
        return result;
    }

    public T? Peek(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        lock (_entriesLock)
            return _entries.TryGetValue(key, out var entry) ? entry.Instance : null;
    }

    public bool IsDirty(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        lock (_entriesLock)
            return _entries.TryGetValue(key, out var entry) && entry.Dirty;
    }

    /// <summary>
    /// True when this DataStore currently holds a cached entity for <paramref name="key"/>.
    /// </summary>
    public bool IsCached(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        lock (_entriesLock)
            return _entries.ContainsKey(key);
    }

    public async Task FlushAsync(string key)
    {
        if (string.IsNullOrEmpty(key)) return;

        Entry? entry;
        lock (_entriesLock)
        {
            if (!_entries.TryGetValue(key, out entry)) return;
        }

        // Cancel any in-flight debounce; we'll persist synchronously here.
        entry.PersistCts?.Cancel();

        await entry.Semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Nothing to write when no mutation is pending; persister errors propagate to the
            // caller of FlushAsync.
            if (!entry.Dirty) return;
            await PersistEntryAsync(key, entry).ConfigureAwait(false);
        }
        finally
        {
            entry.Semaphore.Release();
        }
    }

    private void SchedulePersist(string key, Entry entry, TimeSpan? lazyDebounce = null)
    {
        // Lazy persist: if one is already armed AND not past deadline, reuse
        // the existing debounce window. An eager mutation always re-arms.
        if (lazyDebounce != null &&
            entry.PersistCts is { IsCancellationRequested: false } &&
            DateTime.UtcNow < entry.PersistDeadlineUtc)
        {
            DLogger.Log(this, $"[{typeof(T).Name}Store] lazy mutation coalesced into armed persist key='{key}'");
            return;
        }

        // Cancel any prior pending debounce; arm a fresh one.
        entry.PersistCts?.Cancel();
        var cts = new CancellationTokenSource();
        entry.PersistCts = cts;
        var token = cts.Token;

        var effectiveDebounce = lazyDebounce ?? _debounce;
        entry.PersistDeadlineUtc = DateTime.UtcNow + effectiveDebounce;

        // The background write waits out the delay, then takes the same semaphore as MutateAsync,
        // so a write never runs while a mutator is changing the instance.
        entry.PersistTask = Task.Run(async () =>
        {
            try { await Task.Delay(effectiveDebounce, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            await entry.Semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-checked after taking the semaphore: a later SchedulePersist or FlushAsync may
                // have cancelled this token while it waited, and a flush may already have cleared
                // Dirty.
                if (!entry.Dirty || token.IsCancellationRequested) return;
                await PersistEntryAsync(key, entry).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed here, so nothing observes a faulted
                // PersistTask; the entry keeps its unsaved state for the next write.
                DLogger.LogError(this, $"[{typeof(T).Name}Store] persist failed key='{key}': {ex.Message}");
                // Leave Dirty=true; next mutate or FlushAsync retries.
            }
            finally
            {
                entry.Semaphore.Release();
            }
        });
    }

    private async Task PersistEntryAsync(string key, Entry entry)
    {
        // The count is read while the semaphore is held, so no mutation can slip in between this
        // read and the decrement below; only mutations counted here are cleared on success.
        int batchCount = entry.DirtyMutations;
        var capturedVersion = entry.Version + 1; // optimistic next version
        T snapshot = entry.Instance!;

        DLogger.Log(this, $"[{typeof(T).Name}Store] persist key='{key}' version-pending={capturedVersion} mutations-in-batch={batchCount}");

        // Exception propagates to SchedulePersist's catch (and FlushAsync's
        // caller). Version and DirtyMutations are left untouched on failure,
        // so Dirty stays true and a later persist retries.
        try
        {
            await _persister(key, snapshot).ConfigureAwait(false);
            entry.DirtyMutations -= batchCount;
            // Clamped at zero so Dirty never reports a negative backlog; with the semaphore held,
            // batchCount equals the current count and the result is normally zero.
            if (entry.DirtyMutations < 0) entry.DirtyMutations = 0;
            // Dirty stays true only if mutations remain after the batch; a failed write never
            // reaches this line, so the entry stays marked unsaved.
            entry.Dirty = entry.DirtyMutations > 0;
            entry.Version++;
            DLogger.Log(this, $"[{typeof(T).Name}Store] persist OK key='{key}' version={entry.Version} dirty-after={entry.DirtyMutations}");
        }
        catch
        {
            throw;
        }
    }
}
