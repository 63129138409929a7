using System;

namespace lanrovel.shared.ClientServer.Common {
    /// <summary>
    /// The bridge liveness heartbeat contract.
    /// </summary>
    public static class BridgeHeartbeat {
        /// <summary>Wire vocabulary for the visibility field.</summary>
        public const string Visible = "visible";
        /// <summary>
        /// The comparison is exact and case-sensitive, so "Visible" is not a valid visibility.
        /// </summary>
        public const string Hidden = "hidden";
        public static bool IsVisibility(string visibility) => visibility == Visible || visibility == Hidden;

        /// <summary>The send cadence: one heartbeat every Interval.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
        /// <summary>MissedBeats*Interval after the last beat, the bridge is declared lost.</summary>
        public const int MissedBeatsBeforeLost = 3;
        /// <summary>
        /// With a 2-second interval and 3 missed beats, the bridge is lost after 6 seconds.
        /// </summary>
        public static TimeSpan LostAfter => Interval * MissedBeatsBeforeLost;
    }
}
