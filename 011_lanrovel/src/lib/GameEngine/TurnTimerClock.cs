using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using lanrovel.plugins.ruleengine;
using Microsoft.Extensions.Logging;

namespace lanrovel.lib.GameEngine;

/// <summary>
/// Runs the rules' turn timers on this client: each timer this client is elected to end is
/// scheduled for its end (in server time) and handed to the callback when it comes. Refresh
/// replaces the whole schedule with the timers the rules declare now.
/// </summary>
internal sealed class TurnTimerClock : IDisposable
{
    // A creator ends a timer of a seat another client holds only this long after its end, in case
    // that client is gone; the seat's own client ends it first.
    internal static readonly TimeSpan CreatorBackupDelay = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _clock;
    private readonly Func<TurnTimer, Task> _run;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private readonly List<ITimer> _scheduled = new();
    // Server clock minus this client's clock, from the latest server stamp seen.
    private TimeSpan _serverAhead = TimeSpan.Zero;
    private bool _disposed;

    public TurnTimerClock(TimeProvider clock, Func<TurnTimer, Task> run, ILogger logger)
    {
        _clock = clock;
        _run = run;
        _logger = logger;
    }

    /// <summary>
    /// How long after its end this client runs the timer, or null when it does not run it here:
    /// observers never do, a timer without a start has no end yet, the seat's own client runs it at
    /// once, and the creator runs it at once for a seat no other client holds, or as a backup
    /// after <see cref="CreatorBackupDelay"/>.
    /// </summary>
    public static TimeSpan? RunsHereAfter(TurnTimer timer, int mySeat, bool isCreator, bool isObserver, Func<int, bool> seatHeldByAnother)
    {
        if (isObserver || timer.EndsAt is null) return null;
        if (mySeat > 0 && timer.Seat == mySeat) return TimeSpan.Zero;
        if (!isCreator) return null;
        return seatHeldByAnother(timer.Seat) ? CreatorBackupDelay : TimeSpan.Zero;
    }

    /// <summary>Notes a server timestamp (a turn just stored) to place timer ends on this client's clock.</summary>
    public void ObserveServerStamp(DateTime stamp)
    {
        lock (_lock) _serverAhead = AsUtc(stamp) - _clock.GetUtcNow().UtcDateTime;
    }

    /// <summary>Drops the schedule and schedules each given timer that <paramref name="runsHereAfter"/> elects.</summary>
    public void Refresh(IReadOnlyList<TurnTimer> timers, Func<TurnTimer, TimeSpan?> runsHereAfter)
    {
        lock (_lock)
        {
            if (_disposed) return;
            CancelScheduled();
            var now = _clock.GetUtcNow().UtcDateTime;
            foreach (var timer in timers)
            {
                if (timer.EndsAt is not { } endsAt || runsHereAfter(timer) is not { } after) continue;
                var due = AsUtc(endsAt) - _serverAhead + after - now;
                if (due < TimeSpan.Zero) due = TimeSpan.Zero;
                _scheduled.Add(_clock.CreateTimer(_ => Fire(timer), null, due, Timeout.InfiniteTimeSpan));
                _logger.LogDebug("[TurnTimers] {Plugin}'s timer {Key} for seat {Seat} runs here in {Due}",
                    timer.Plugin, timer.Key, timer.Seat, due);
            }
        }
    }

    private async void Fire(TurnTimer timer)
    {
        lock (_lock)
            if (_disposed) return;
        try
        {
            await _run(timer);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TurnTimers] running {Plugin}'s timer {Key} threw", timer.Plugin, timer.Key);
        }
    }

    private void CancelScheduled()
    {
        foreach (var scheduled in _scheduled) scheduled.Dispose();
        _scheduled.Clear();
    }

    // Stamps without a kind are server times, which are UTC.
    private static DateTime AsUtc(DateTime time)
        => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            CancelScheduled();
        }
    }
}
