using System;
using System.Collections.Generic;
using lanrovel.plugins.ruleengine;

namespace lanrovel.lib.RuleEngine.Autoplay
{
    /// <summary>
    /// Stopping rules and seat settings for a headless autoplay run.
    /// </summary>
    public sealed class HeadlessRunOptions
    {
        /// <summary>Hard cap on total autoplay actions.</summary>
        public int MaxActions { get; set; } = 100_000;

        /// <summary>Cap on actions within one seat turn.</summary>
        public int MaxActionsPerSeatTurn { get; set; } = 64;

        /// <summary>Consecutive zero-action ticks tolerated before the run returns.</summary>
        public int MaxIdleTicks { get; set; } = 2;

        /// <summary>Seat turns driven without a board change before the run returns.</summary>
        public int MaxSeatTurnsWithoutBoardChange { get; set; } = 100;

        /// <summary>
        /// Decides which phase strings count as terminal end-states.
        /// </summary>
        public Func<string, bool>? IsTerminalPhase { get; set; }

        /// <summary>
        /// Whether the run yields to the UI between ticks. Off by default.
        /// </summary>
        public bool UiYield { get; set; }

        /// <summary>
        /// Per-step progress callback: a count and a message.
        /// </summary>
        public Action<int, string>? OnProgress { get; set; }

        /// <summary>Fallback seat count.</summary>
        public int SeatCount { get; set; }

        /// <summary>Seat → strategy name, resolved through StrategyRegistry.</summary>
        public IReadOnlyDictionary<int, string>? SeatStrategies { get; set; }

        /// <summary>Seat → lookahead depth.</summary>
        public IReadOnlyDictionary<int, int>? SeatDepths { get; set; }
    }

    /// <summary>Why the headless run stopped and what it did on the way.</summary>
    public sealed class HeadlessRunResult
    {
        /// <summary>
        /// When false, StuckReason may say why; Disagreement applies only when true.
        /// </summary>
        public bool ReachedTerminal { get; set; }
        public string FinalPhase { get; set; } = "";

        /// <summary>The game's outcome when a terminal phase was reached.</summary>
        public GameOutcome? Outcome { get; set; }

        /// <summary>
        /// When ReachedTerminal is false: why the run stopped. Null when no reason was recorded.
        /// </summary>
        public string? StuckReason { get; set; }

        /// <summary>When ReachedTerminal is true: a disagreement about the winner, if any.</summary>
        public string? Disagreement { get; set; }

        /// <summary>
        /// Counts actions executed; MoveScript lists them in order, so replaying it should
        /// reproduce the run.
        /// </summary>
        public int ActionsExecuted { get; set; }
        public int SeatTurnsDriven { get; set; }

        /// <summary>The exact sequence of actions that produced this result, in execution order.</summary>
        public List<HeadlessRecordedAction> MoveScript { get; } = new List<HeadlessRecordedAction>();
    }

    /// <summary>
    /// One recorded action of a headless autoplay run: kind, seat, cards, source/destination
    /// addresses, manipulation arguments and the pressed button.
    /// </summary>
    public sealed class HeadlessRecordedAction
    {
        public string Kind { get; set; } = "";
        public int Seat { get; set; }
        public List<string> CardGuids { get; set; } = new List<string>();
        /// <summary>
        /// Src/Dst fields follow CardLocation's container, group and sequence indices under
        /// seat-named labels.
        /// </summary>
        public int SrcSeat { get; set; }
        public int SrcGroup { get; set; }
        public int SrcSeq { get; set; }
        public int DstSeat { get; set; }
        public int DstGroup { get; set; }
        public int DstSeq { get; set; }
        public string FunctionUid { get; set; } = "";
        public System.Collections.Generic.Dictionary<string, string> ManipulationArgs { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
        public int ButtonContainerIndex { get; set; }
        public int ButtonGroupIndex { get; set; }
        public int ButtonSequenceIndex { get; set; }
    }
}
