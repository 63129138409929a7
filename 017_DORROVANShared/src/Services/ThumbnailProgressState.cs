using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Owns the thumbnail rendering progress display: whether a render batch is running,
/// how many cards to expect, and how many have actually rendered.
/// </summary>
public sealed class ThumbnailProgressState
{
    /// <summary>
    /// Threshold for "quiet" image work. At or under this many cards in a batch, the working
    /// beam + thumbnail batch chrome is meant to stay suppressed so a typical single-card
    /// change doesn't light the spinner or window-edge beam.
    /// </summary>
    public const int QuietBatchMaxCards = 3;

    // Live render batch ids: a local render save submits its own batch alongside a
    // background refresh. Idle is derived from emptiness rather than a count so a batch
    // cleared during a export drain cannot push the count negative.
    private readonly HashSet<string> _live = new(StringComparer.Ordinal);
    /// <summary>
    /// Parallel to _live: every live batch has a quiet flag, removed together in BatchFinished.
    /// </summary>
    private readonly Dictionary<string, bool> _quietByBatch = new(StringComparer.Ordinal);
    private bool _savePendingQuiet;
    private string? _displayBatchId;

    /// <summary>Raised on any progress state change.</summary>
    public event Action? OnChanged;

    private static void Trace(string batchId, string phase, string detail = "")
    {
        DLogger.Log(typeof(ThumbnailProgressState),
            $"[ThumbnailProgress] batch={batchId} phase={phase}{detail}");
    }

    /// <summary>True while a batch is rendering, between start and finish.</summary>
    public bool IsRendering { get; private set; }

    /// <summary>True between the batch start and the point rendering work truly begins.</summary>
    public bool IsPreparing { get; private set; }

    /// <summary>True while the batch is waiting on deferred persist work.</summary>
    public bool IsPersisting { get; private set; }

    /// <summary>True between a save signal and the batch actually starting (the debounce window).</summary>
    public bool IsSavePending { get; private set; }

    /// <summary>Cards rendered so far in the current batch.</summary>
    public int RenderCompleted { get; private set; }

    /// <summary>Total cards expected in the current batch.</summary>
    public int RenderTotal { get; private set; }

    /// <summary>Cards whose deferred persist has landed in the current pending batch.</summary>
    public int SaveCompleted { get; private set; }

    /// <summary>Cards the current pending save batch covers.</summary>
    public int SaveTotal { get; private set; }

    /// <summary>True while any render batch is still live.</summary>
    public bool HasLiveBatch => _live.Count > 0;

    /// <summary>True while still tracking pending, rendering, preparing, or persisting work.</summary>
    public bool IsAnyPhaseActive => IsRendering || IsPreparing || IsPersisting || IsSavePending;

    /// <summary>
    /// True when active work is small/background enough that the working beam and
    /// thumbnail chrome should stay hidden so a typical single-card edit does not flash the UI.
    /// A pending save window is quiet only when it was signalled quiet; render and persist
    /// phases are quiet only while every live batch is marked quiet.
    /// </summary>
    public bool IsQuiet =>
        ((!IsSavePending || _savePendingQuiet)
            && (!IsRendering && !IsPreparing && !IsPersisting || AllLiveBatchesQuiet));

    /// <summary>True when every live render batch was submitted as quiet (small image work).</summary>
    private bool AllLiveBatchesQuiet
    {
        get
        {
            // No live batches means none can vouch for quiet, so an active render phase with an
            // empty map reads as not quiet.
            if (_quietByBatch.Count == 0)
            {
                return false;
            }

            foreach (var quiet in _quietByBatch.Values)
            {
                if (!quiet)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>True when this batch owns the progress display, or nothing else does.</summary>
    public bool OwnsDisplay(string batchId) =>
        _displayBatchId == batchId || _displayBatchId == null;

    /// <summary>
    /// Called at the save signal, before the debounce window. A running display owner yields
    /// when no batch owns the display, when no <paramref name="cancelledBatchIds"/> are given,
    /// or when they include the owner; otherwise the owner keeps the display.
    /// </summary>
    /// <param name="totalCards">
    /// Cards the pending batch covers. A debounce window firing on 20+ cards is the common
    /// case, so this states the real batch size instead of guessing from a latest-wins
    /// pending counter. Zero when the signal does not know.
    /// </param>
    /// <param name="quiet">
    /// When true, the pending save window counts as quiet (see <see cref="IsQuiet"/>).
    /// </param>
    public void BeginSavePending(
        int totalCards,
        IReadOnlyCollection<string>? cancelledBatchIds = null,
        bool quiet = false)
    {
        _savePendingQuiet = quiet;

        // Yield only when this signal cancels the batch that owns the display. Matching
        // everything while any display was owned would let a stragglers-only signal evict
        // an unrelated in-flight owner.
        if (_displayBatchId == null
            || cancelledBatchIds == null
            || cancelledBatchIds.Contains(_displayBatchId))
        {
            // Only resets when a render phase is active; a submitted but unstarted owner keeps
            // _displayBatchId.
            if (IsRendering || IsPreparing || IsPersisting)
            {
                IsRendering = false;
                IsPreparing = false;
                IsPersisting = false;
                _displayBatchId = null;
                RenderCompleted = 0;
                RenderTotal = 0;
            }
        }

        // The pending-save counters are reset on every signal, so the latest signal's total wins.
        IsSavePending = true;
        SaveCompleted = 0;
        SaveTotal = totalCards;
        Trace("-", "save-pending", $" total={totalCards} quiet={quiet}");
        OnChanged?.Invoke();
    }

    /// <summary>Record one card's deferred persist landing. No-op outside a pending save.</summary>
    public void ReportCardSaved()
    {
        if (!IsSavePending)
        {
            return;
        }

        SaveCompleted++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Clear the pending-save flag without touching an owned render. Used when a save
    /// signal turns out to have no render work behind it, so a phantom "rendering"
    /// toast does not linger.
    /// </summary>
    public void ClearSavePending()
    {
        if (!IsSavePending)
        {
            return;
        }

        IsSavePending = false;
        _savePendingQuiet = false;
        SaveCompleted = 0;
        SaveTotal = 0;
        Trace("-", "save-cleared", "");
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Register a live batch before the debounce window opens, so no tick drain can ever
    /// see zero live batches while user work is pending — the drain's
    /// <see cref="HasLiveBatch"/> / <see cref="BatchFinished"/> contract depends on it.
    /// The batch takes the display but no change is raised.
    /// </summary>
    public void BatchSubmitted(string batchId, bool quiet = false)
    {
        // Empty ids are ignored so they never count as live and never take the display.
        if (string.IsNullOrEmpty(batchId))
        {
            return;
        }

        _live.Add(batchId);
        _quietByBatch[batchId] = quiet;
        // The newest submitted batch takes the display even if an earlier one is still running.
        _displayBatchId = batchId;
        Trace(batchId, "submitted", $" quiet={quiet} live={_live.Count}");
    }

    /// <summary>Called when a render batch begins. <paramref name="total"/> is the card count.</summary>
    public void BatchStarted(string batchId, int total)
    {
        Trace(batchId, "started", $" total={total} owner={OwnsDisplay(batchId)}");
        if (!OwnsDisplay(batchId))
        {
            return;
        }

        // Starting a render ends the save debounce window, clearing its quiet flag with it.
        IsSavePending = false;
        _savePendingQuiet = false;
        IsRendering = true;
        IsPreparing = true;
        RenderCompleted = 0;
        RenderTotal = total;
        OnChanged?.Invoke();
    }

    /// <summary>Called when the batch has moved from prepare phase into actual render phase.</summary>
    public void PreparingComplete(string batchId)
    {
        Trace(batchId, "prepared", "");
        if (!OwnsDisplay(batchId))
        {
            return;
        }

        IsPreparing = false;
        OnChanged?.Invoke();
    }

    /// <summary>Called after each card's render task in the batch completes.</summary>
    public void ReportCardRendered(string batchId, int completed)
    {
        // Non-owners' progress is dropped so two batches cannot interleave counts on one display.
        if (!OwnsDisplay(batchId))
        {
            return;
        }

        // completed is a running total from the caller, assigned rather than added.
        RenderCompleted = completed;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Called from the render continuation. When the batch persisted cards, switches
    /// to the "Saving" toast label.
    /// </summary>
    public void BeginPersist(string batchId, bool willPersist)
    {
        Trace(batchId, "persist", $" willPersist={willPersist}");
        if (!OwnsDisplay(batchId))
        {
            return;
        }

        // willPersist false leaves every phase flag off, so the display goes idle until
        // BatchFinished.
        IsRendering = false;
        IsPreparing = false;
        IsPersisting = willPersist;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// A running batch learned it has no image work: mark it quiet so the working beam and
    /// thumbnail chrome stay hidden while its deferred persist drains. No-op for batches
    /// that are not live or are already quiet.
    /// </summary>
    public void MarkPersistQuiet(string batchId)
    {
        if (string.IsNullOrEmpty(batchId) || !_live.Contains(batchId))
        {
            return;
        }

        // Checking before writing avoids raising OnChanged when nothing changed.
        if (_quietByBatch.TryGetValue(batchId, out var alreadyQuiet) && alreadyQuiet)
        {
            return;
        }

        _quietByBatch[batchId] = true;
        Trace(batchId, "quiet", "");
        OnChanged?.Invoke();
    }

    /// <summary>
    /// A render batch could not start: drop a phantom "Saving" toast and beam while
    /// deferred persist still drains.
    /// </summary>
    public void ReleaseStalledDisplay(string batchId)
    {
        if (!OwnsDisplay(batchId))
        {
            return;
        }

        // Only a persisting owner is released; a rendering or preparing owner is left alone.
        if (!IsPersisting)
        {
            return;
        }

        IsPersisting = false;
        RenderCompleted = 0;
        RenderTotal = 0;
        Trace(batchId, "stalled-release", "");
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Called when a batch's persist work lands. Returns true when it was the last
    /// live batch (fully idle), so the caller can drain anything queued behind it.
    /// </summary>
    public bool BatchFinished(string batchId)
    {
        _live.Remove(batchId);
        _quietByBatch.Remove(batchId);
        // The batch is removed from live sets before the owner check, so a null owner also counts
        // as owning here.
        var displayOwner = OwnsDisplay(batchId);
        if (displayOwner)
        {
            IsPersisting = false;
            _displayBatchId = null;
            RenderCompleted = 0;
            RenderTotal = 0;
        }

        // When the last live batch ends, every phase is cleared even if another batch held the
        // display.
        var idle = _live.Count == 0;
        if (idle)
        {
            IsRendering = false;
            IsPreparing = false;
            IsPersisting = false;
            _displayBatchId = null;
            RenderCompleted = 0;
            RenderTotal = 0;
        }

        Trace(batchId, "finished", $" idle={idle} live={_live.Count}");
        // Non-owner finishes that leave other batches live change nothing visible, so no event is
        // raised.
        if (displayOwner || idle)
        {
            OnChanged?.Invoke();
        }

        return idle;
    }

    /// <summary>Called by the host when a user presses the cancel render button.</summary>
    public void CancelDisplay()
    {
        // Live batch sets are not touched, so HasLiveBatch and the drain contract still track the
        // real batches.
        IsRendering = false;
        IsPreparing = false;
        IsPersisting = false;
        RenderCompleted = 0;
        RenderTotal = 0;
        _displayBatchId = null;
        OnChanged?.Invoke();
    }
}
