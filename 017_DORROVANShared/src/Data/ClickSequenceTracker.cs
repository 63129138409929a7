namespace DORROVAN.Shared.Data;

/// <summary>Outcome of registering one click: where it lands in the sequence.</summary>
public readonly struct ClickSequenceState
{
    public readonly int Count;
    public readonly string OriginTag;

    public ClickSequenceState(int count, string originTag)
    {
        Count = count;
        OriginTag = originTag;
    }
}

/// <summary>
/// Decides whether consecutive clicks (or pointer-down/up pairs) on one target form a sequence
/// that meets a multi-click gesture, using a wall-clock window plus spatial slop.
/// A move away, a longer time gap, or a different target starts a fresh sequence. Pure
/// state: the caller supplies the timestamp — real time for live pointer streams, a
/// deterministic clock for synthetic click actions.
/// </summary>
public sealed class ClickSequenceTracker
{
    /// <summary>
    /// Default window between clicks, in milliseconds, compared against the caller's timestamps.
    /// </summary>
    public const double DefaultWindowMs = 400;
    public const double DefaultToleranceCssPx = 5;

    private readonly double _windowMs;
    private readonly double _tolerancePx;

    private string? _targetId;
    private double _lastX;
    private double _lastY;
    private double _lastMs;
    private int _count;
    private string _originTag = string.Empty;

    public ClickSequenceTracker(double windowMs = DefaultWindowMs, double tolerancePx = DefaultToleranceCssPx)
    {
        _windowMs = windowMs;
        _tolerancePx = tolerancePx;
    }

    public ClickSequenceState Register(string targetId, double x, double y, double nowMs, string originTag = "")
    {
        // Both nulls compare equal, so a null target after Reset still needs _count above zero to
        // continue.
        var sameTarget = _targetId == targetId;
        // All conditions must hold; the window and tolerance are inclusive, so a gap of exactly
        // 400 ms or a move of exactly 5 px still counts.
        var consecutive = sameTarget
            && _count > 0
            && nowMs - _lastMs <= _windowMs
            && Math.Abs(x - _lastX) <= _tolerancePx
            && Math.Abs(y - _lastY) <= _tolerancePx;

        if (consecutive)
        {
            // The origin tag is kept from the first click, so later clicks in a sequence never
            // change it.
            _count += 1;
        }
        else
        {
            _targetId = targetId;
            _count = 1;
            // A null tag is stored as empty.
            _originTag = originTag ?? string.Empty;
        }

        // Position and time update on every click, so a slow drift of under 5 px per click can
        // keep one sequence going.
        _lastX = x;
        _lastY = y;
        _lastMs = nowMs;
        return new ClickSequenceState(_count, _originTag);
    }

    /// <summary>
    /// Clears target and count so the next click always starts a new sequence; last position and
    /// time are left as they are.
    /// </summary>
    public void Reset()
    {
        _targetId = null;
        _count = 0;
        _originTag = string.Empty;
    }
}
