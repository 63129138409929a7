namespace DORROVAN.Shared.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// Lightweight, pull-based instrumentation. Nothing is emitted on its own: callers record counters,
    /// gauges and events, and hosts pull a deterministic snapshot.
    /// <para>
    /// Counters are monotonically increasing totals (cleared only by a reset). Gauges are last-value
    /// instantaneous readings. Events are a bounded ring buffer of rare snapshots and lifecycle notes.
    /// All API calls are lock-protected so another thread can snapshot while the main thread keeps
    /// recording; emission cost while disabled is a single static-bool read at the call site.
    /// </para>
    /// </summary>
    public static class PerfDiag
    {
        /// <summary>
        /// A fixed array of this size is allocated once and never grows; the 6001st event
        /// overwrites the first.
        /// </summary>
        public const int EventCapacity = 6000;
        public const int MaxDetailChars = 240;

        private static readonly object s_gate = new object();
        private static readonly Stopwatch s_clock = new Stopwatch();
        private static readonly Dictionary<string, long> s_counters = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly Dictionary<string, double> s_gauges = new Dictionary<string, double>(StringComparer.Ordinal);
        private static readonly PerfDiagEvent[] s_events = new PerfDiagEvent[EventCapacity];
        private static int s_eventHead;
        private static int s_eventCount;
        /// <summary>
        /// Never reset by ClearLocked, so sequence numbers stay monotonic across Reset and
        /// re-Enable and old cursors remain valid.
        /// </summary>
        private static long s_seq;
        private static long s_dropped;
        private static long s_generation;
        private static string s_sessionId = string.Empty;
        private static string s_scenario = string.Empty;

        /// <summary>True while a session is active. Single read at every call site; no lock needed for visibility.</summary>
        public static bool Enabled { get; private set; }

        /// <summary>Elapsed milliseconds since the session clock restarted, or -1 while disabled.</summary>
        public static long NowMs
        {
            // Enabled is read without the lock, so a reading taken during a concurrent Disable may
            // still see the running clock.
            get { return Enabled ? s_clock.ElapsedMilliseconds : -1; }
        }

        /// <summary>Starts a session (clearing state and restarting the clock if not already enabled) and emits a marker event.</summary>
        public static void Enable(string sessionId)
        {
            lock (s_gate)
            {
                s_sessionId = sessionId ?? string.Empty;
                // A repeated Enable keeps the existing state and clock and only updates the
                // session id and adds a marker.
                if (!Enabled)
                {
                    s_clock.Restart();
                    ClearLocked();
                    Enabled = true;
                }

                EventLocked("diag.enabled", s_sessionId);
            }
        }

        /// <summary>Stops the session and clears all state.</summary>
        public static void Disable()
        {
            lock (s_gate)
            {
                // Clearing under the lock means callers that passed the unlocked Enabled check
                // before this still record afterwards, into the freshly cleared state.
                Enabled = false;
                ClearLocked();
                s_scenario = string.Empty;
            }
        }

        /// <summary>Clears counters, gauges and events and bumps the generation. No-op while disabled.</summary>
        public static void Reset(string scenario)
        {
            // Unlocked check; a Reset racing with Disable may still clear and record the scenario.
            if (!Enabled)
            {
                return;
            }

            lock (s_gate)
            {
                // The scenario is set after clearing, so the diag.reset marker is the first event
                // of the new generation.
                ClearLocked();
                s_scenario = scenario ?? string.Empty;
                EventLocked("diag.reset", s_scenario);
            }
        }

        /// <summary>Adds <paramref name="delta"/> to a named monotonic total. Creates the entry on first use.</summary>
        public static void Count(string key, long delta = 1)
        {
            if (!Enabled)
            {
                return;
            }

            lock (s_gate)
            {
                s_counters.TryGetValue(key, out long current);
                // No overflow check; with unchecked arithmetic a counter can wrap past
                // long.MaxValue.
                s_counters[key] = current + delta;
            }
        }

        /// <summary>Records an instantaneous reading; last write wins.</summary>
        public static void Gauge(string key, double value)
        {
            if (!Enabled)
            {
                return;
            }

            lock (s_gate)
            {
                s_gauges[key] = value;
            }
        }

        /// <summary>Appends one event to the bounded ring (oldest overwritten). Detail is truncated.</summary>
        public static void Event(string kind, string detail = null)
        {
            if (!Enabled)
            {
                return;
            }

            lock (s_gate)
            {
                EventLocked(kind, detail);
            }
        }

        /// <summary>
        /// Deterministic, sorted view of the whole diagnostics state plus events newer than
        /// <paramref name="sinceSeq"/>. Safe to keep using even if the session is reset afterwards.
        /// </summary>
        public static PerfDiagSnapshot Snapshot(long sinceSeq)
        {
            lock (s_gate)
            {
                PerfDiagSnapshot snapshot = new PerfDiagSnapshot
                {
                    Enabled = Enabled,
                    SessionId = s_sessionId,
                    Scenario = s_scenario,
                    Generation = s_generation,
                    NowMs = Enabled ? s_clock.ElapsedMilliseconds : -1,
                    LastSeq = s_seq,
                    EventsDropped = s_dropped,
                    EventsRetained = s_eventCount,
                    Counters = new SortedDictionary<string, long>(s_counters, StringComparer.Ordinal),
                    Gauges = new SortedDictionary<string, double>(s_gauges, StringComparer.Ordinal),
                    Events = new List<PerfDiagEvent>(),
                };

                for (int i = 0; i < s_eventCount; ++i)
                {
                    // Walk from the oldest retained slot, so events come out in ascending Seq
                    // order.
                    PerfDiagEvent e = s_events[(s_eventHead + i) % EventCapacity];
                    // Passing 0 returns every retained event; passing LastSeq returns none.
                    if (e.Seq > sinceSeq)
                    {
                        snapshot.Events.Add(e);
                    }
                }

                return snapshot;
            }
        }

        /// <summary>
        /// Callers must hold s_gate; the sequence counter and scenario are deliberately left
        /// untouched.
        /// </summary>
        private static void ClearLocked()
        {
            s_counters.Clear();
            s_gauges.Clear();
            // Slots are not cleared; s_eventCount alone marks which are valid.
            s_eventHead = 0;
            s_eventCount = 0;
            s_dropped = 0;
            s_generation += 1;
        }

        private static void EventLocked(string kind, string detail)
        {
            if (detail != null && detail.Length > MaxDetailChars)
            {
                // Truncation counts UTF-16 code units and can split a surrogate pair at the 240th
                // char.
                detail = detail.Substring(0, MaxDetailChars);
            }

            PerfDiagEvent e = new PerfDiagEvent
            {
                Seq = ++s_seq,
                TMs = s_clock.ElapsedMilliseconds,
                Kind = kind,
                Detail = detail,
            };

            if (s_eventCount == EventCapacity)
            {
                // Overwrite the oldest slot; sequences stay globally monotonic so consumers using
                // sinceSeq cursors observe the gap via EventsDropped rather than a duplicate seq.
                s_events[s_eventHead] = e;
                // Advancing the head after writing keeps it pointing at the oldest event, which is
                // now the one after the slot just overwritten.
                s_eventHead = (s_eventHead + 1) % EventCapacity;
                s_dropped += 1;
            }
            else
            {
                // Before the ring is full, head stays 0 and this writes to slot s_eventCount.
                s_events[(s_eventHead + s_eventCount) % EventCapacity] = e;
                s_eventCount += 1;
            }
        }
    }

    /// <summary>
    /// Value type, so snapshot lists hold copies and later ring writes cannot change an event
    /// already handed out.
    /// </summary>
    public struct PerfDiagEvent
    {
        public long Seq { get; set; }

        /// <summary>Milliseconds since the session clock restarted.</summary>
        public long TMs { get; set; }

        public string Kind { get; set; }

        public string Detail { get; set; }
    }

    public sealed class PerfDiagSnapshot
    {
        public bool Enabled { get; set; }

        public string SessionId { get; set; } = string.Empty;

        public string Scenario { get; set; } = string.Empty;

        /// <summary>Incremented every time the diagnostics state is cleared.</summary>
        public long Generation { get; set; }

        public long NowMs { get; set; }

        public SortedDictionary<string, long> Counters { get; set; } = new SortedDictionary<string, long>(StringComparer.Ordinal);

        public SortedDictionary<string, double> Gauges { get; set; } = new SortedDictionary<string, double>(StringComparer.Ordinal);

        public List<PerfDiagEvent> Events { get; set; } = new List<PerfDiagEvent>();

        /// <summary>Highest sequence assigned so far; pass as sinceSeq to get only newer events.</summary>
        public long LastSeq { get; set; }

        /// <summary>
        /// Events overwritten since the last clear, counting all events, not just those newer than
        /// sinceSeq.
        /// </summary>
        public long EventsDropped { get; set; }

        public int EventsRetained { get; set; }
    }
}
