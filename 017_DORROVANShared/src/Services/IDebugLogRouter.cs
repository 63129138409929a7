namespace DORROVAN.Shared.Services;

/// <summary>
/// Runtime-togglable debug-log routing. PG (platform-specific —
/// VPlayer in DORROVANSetup) holds a DebugLogHub singleton that
/// implements this interface; AD composes one SerilogDebugLogStream
/// per diagnostic channel and registers it under its canonical
/// name on startup. URL params seed initial state; tooling
/// forwards call SetActive to flip streams on/off without reload.
/// </summary>
/// <remarks>
/// Stream-name catalog — keep in sync with VPlayer/DebugLogHub.cs
/// + the JS listener's STREAM_CONFIGS in runner.html:
///
/// <list type="bullet">
///   <item><description>'engine'     — JS engine console.*; runner stdout/stderr</description></item>
///   <item><description>'rules'      — rule-engine Logger.* (DORROVANLogging)</description></item>
///   <item><description>'turns'      — turn-clock state changes</description></item>
///   <item><description>'triggers'   — bg-log.js brute-force tracer (POC)</description></item>
///   <item><description>'game-log'   — tutorial / PRODUCTION game-log</description></item>
///   <item><description>'console'    — designer Serilog UI debug log (AD)</description></item>
///   <item><description>'network'    — WebSocket lifecycle</description></item>
///   <item><description>'memory'     — managed heap, slot counts, leak diagnostics</description></item>
/// </list>
/// </remarks>
public interface IDebugLogRouter
{
    /// <summary>
    /// Returns the per-stream sink for the named channel, or null
    /// if no stream is registered under that name. PG side auto-
    /// creates entries in DesignerMode; the consumer hub's `Get`
    /// in PlayerMode returns null for unknown names.
    /// </summary>
    IDebugLogStream? Get(string streamName);

    /// <summary>
    /// URL-param-driven initial activation. VPlayer parses
    /// <c>?debugLog=console,engine</c> (or <c>?debugLog=all</c>)
    /// and flips matching streams on. Repeat calls are no-ops
    /// for stream names already at the requested state.
    /// </summary>
    void ActivateFromUrl(string debugLogParam);

    /// <summary>
    /// TAT-gate signal. VPC calls this when
    /// <c>cognito_get_and_validate_identity</c> reports
    /// verbose-trace-allowed=true (active subscription). VPlayer
    /// activates the console stream from this edge if it's not
    /// already on. Announcement-free: silent unlock so casual
    /// players don't see a "debug mode active" tell.
    /// </summary>
    void ApplyTatPolicy(bool verboseAllowed);

    /// <summary>
    /// True if any stream is currently active. Drives the
    /// debug-tab pip indicator. Cheap to compute host-side.
    /// </summary>
    bool AnyStreamActive { get; }

    /// <summary>
    /// Names of streams currently active, in registration order.
    /// For the pip tooltip ("3 active streams: engine, rules,
    /// lifecycle"). Empty list when none active.
    /// </summary>
    IReadOnlyList<string> ActiveStreamNames { get; }

    /// <summary>
    /// Canonical stream names. Stable across DORROVAN; consumers should
    /// reference these constants rather than literal strings.
    /// </summary>
    public static class StreamNames
    {
        /// <summary>
        /// Values are the literal names matched against URL params and the runner's stream configs;
        /// changing one breaks the match with those lists.
        /// </summary>
        public const string Engine = "engine";
        public const string Rules = "rules";
        public const string Turns = "turns";
        public const string Triggers = "triggers";
        /// <summary>
        /// Hyphenated, unlike the field name; callers must use the constant, not a derived
        /// spelling.
        /// </summary>
        public const string GameLog = "game-log";
        public const string Console = "console";
        public const string Network = "network";
        /// <summary>
        /// Memory is declared here but is not in DefaultAllStreams, so the all wildcard never turns
        /// it on.
        /// </summary>
        public const string Memory = "memory";
    }

    /// <summary>
    /// The full set of stream names VPlayer recognizes for the
    /// <c>?debugLog=all</c> URL wildcard.
    /// </summary>
    public static IReadOnlyList<string> DefaultAllStreams { get; } =
        new[]
        {
            StreamNames.Engine,
            StreamNames.Rules,
            StreamNames.Turns,
            StreamNames.Triggers,
            StreamNames.GameLog,
            StreamNames.Console,
        };
}
