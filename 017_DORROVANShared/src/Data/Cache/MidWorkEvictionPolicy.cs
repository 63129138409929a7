namespace DORROVAN.Shared.Data.Cache;

/// <summary>
/// Decides whether a desktop allocator should probe-and-trim mid-work, and whether
/// to actually fire LRU eviction at the current probe reading. Rate-limited to
/// prevent a burst of consecutive large downloads from each individually firing LRU.
/// </summary>
/// <remarks>
/// Two intervals because probing and evicting have different cost/value profiles:
/// - Probing is cheap and gives the host pressure signal per logical
///   cache write -- want it as often as possible.
/// - Evicting is expensive (walks the disk cache, deletes entries) and only earns
///   its keep when the managed cap has actually been crossed -- want it rare.
/// Time is passed in so callers can be tested with deterministic time progression.
/// </remarks>
public sealed class MidWorkEvictionPolicy
{
    public TimeSpan MinInterval { get; }
    public TimeSpan MinProbeInterval { get; }

    /// <summary>
    /// MinValue lets the first probe and the first eviction pass at once.
    /// </summary>
    private DateTime _lastFiredUtc = DateTime.MinValue;
    private DateTime _lastProbedUtc = DateTime.MinValue;

    /// <summary>
    /// The default probe interval is zero, so ShouldProbe returns true on every call.
    /// </summary>
    public MidWorkEvictionPolicy(TimeSpan minInterval, TimeSpan minProbeInterval = default)
    {
        MinInterval = minInterval;
        MinProbeInterval = minProbeInterval;
    }

    /// <summary>
    /// True if enough time has elapsed since the last probe to take another reading.
    /// Updates the probe timestamp when it returns true (so the actual probe work
    /// that the caller does next is attributed to this call).
    /// </summary>
    public bool ShouldProbe(DateTime utcNow)
    {
        // Example: with a 2 s interval and the last probe at t=10 s, a call at 11 s is refused and
        // a call at 12 s passes.
        if (utcNow - _lastProbedUtc < MinProbeInterval)
        {
            return false;
        }
        // Only a successful probe moves the window, so refused calls never delay the next probe.
        _lastProbedUtc = utcNow;
        return true;
    }

    /// <summary>
    /// True if LRU eviction should run.
    /// totalManagedBytes -- the cache's full disk footprint. At or below thresholdBytes
    ///   nothing is trimmed.
    /// evictableBytes -- bytes the cache could actually reclaim right now. When
    ///   this is at or below evictableTargetBytes there is nothing for the LRU to do:
    ///   the remaining bytes are pinned data that it cannot touch.
    /// Rate-limited by MinInterval so a burst of consecutive large downloads does not
    /// fire it once per download. On true, the rate-limit slot is consumed.
    /// </summary>
    public bool ShouldEvict(long totalManagedBytes, long thresholdBytes, long evictableBytes, long evictableTargetBytes, DateTime utcNow)
    {
        // The size checks come before the rate limit, so a call that has nothing to trim never
        // uses up the eviction slot.
        if (totalManagedBytes <= thresholdBytes)
        {
            return false;
        }
        if (evictableBytes <= evictableTargetBytes)
        {
            return false;
        }
        if (utcNow - _lastFiredUtc < MinInterval)
        {
            return false;
        }

        _lastFiredUtc = utcNow;
        return true;
    }
}
