using lanrovel.plugins.models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanrovel.plugins.interfaces
{
    // works as a reference save in the IPlugin interface
    public interface IRuleEngine
    {
        // Returns true when at least one loaded player plugin declares action-board rules.
        bool HasActionRules();

        // Action-board application. Applies a declared action in the context of the
        // supplied explicit state and returns the resulting state.
        ImmutableStateV2 ApplyActionAndMove(StateV2 state, PlayerActionDTO move);
        /// <summary>
        /// Returns the legal actions for the explicitly passed state rather than the live one, per
        /// player.
        /// </summary>
        IReadOnlyList<PlayerLegalActionsDTO> GetValidMoves(StateV2 state);

        // Action-board: an initial game state built from the integrated plugins.
        ImmutableStateV2 CreateInitialState();

        /// <summary>
        /// Applies the action to the live game and returns the moves it produced.
        /// </summary>
        List<MoveBase> ApplyAction(PlayerActionDTO action); // Used in web socket connection
        void ServerTableUpdate(List<Rule_Engine_GameTurn> receivedTurns);
        /// <summary>
        /// applyFromIndex lets a caller replay only the turns from that index onward instead of the
        /// whole list.
        /// </summary>
        void ServerTableUpdate(List<Rule_Engine_GameTurn> receivedTurns, int applyFromIndex);

        void ServerUpdateState(PlayerActionDTO playerAction);

        // True (once) when the last ServerTableUpdate found the applied history had
        // diverged. Consume-once latch so no caller misses it.
        bool ConsumeHistoryDivergence();

        // Resets the turn history, so a fresh game starts at index 1.
        void ResetTurnHistory();

        /// <summary>
        /// Replaces the engine's view of the seated players.
        /// </summary>
        void UpdatePlayers(List<Rule_Engine_Player> players);

        // Core operations
        Task<bool> REng_Core_DoMove(MoveBase move, bool freeform = false);
        /// <summary>
        /// Tries to re-drive a turn from its payload and author; the result tells whether it was
        /// driven again.
        /// </summary>
        Task<bool> REng_TryRedriveTurn(string payload, string author);
        bool REng_HasInFlightOwnRecord(string payload);
        bool REng_Core_DoEditCommand(string command);
        Task<bool> REng_Core_DoManipulation(ManipulationCommand manipulationCommand);
        Task<bool> REng_Core_SetZonePlugins(ContainerAddress address, List<string> pluginNames);

        /// <summary>DORROVAN addComponent: adds a component dynamically. Returns false on invalid address or duplicate id.</summary>
        Task<bool> REng_Core_AddComponent(DorrovanComponentInfo component);

        /// <summary>Immediately execute a manipulation directly against the live game state,
        /// bypassing guard conditions.</summary>
        Task REng_ExecuteManipulationDirect(ManipulationCommand command);

        /// <summary>UQ_1: return available manipulations for the given context key.</summary>
        List<ManipulationFunction> REng_GetAvailableManipulations(string context);

        /// <summary>Bot autoplay: executes one move per step in the background.
        /// Returns false when the game is over.</summary>
        bool REng_Core_AutoPlay();

        /// <summary>Re-run constraint checks on all game components.</summary>
        void REng_Core_UpdateConstraints();

        // Server directed
        void REng_GameState_Initialize(string myPlayerUid, List<Rule_Engine_Player> players, string initialRestartCommand);
        /// <summary>
        /// Server-directed setup steps, called in the order initialise, shuffle, distribute.
        /// </summary>
        void REng_GameState_Distribute();
        /// <summary>
        /// The seed is supplied by the caller, so clients given the same seed can reach the same
        /// order.
        /// </summary>
        void REng_GameState_Shuffle(int seed);

        /// <summary>Runs every loaded checker/game plugin's action-phase manipulations whose
        /// autoStart flag is on, then flushes UI notifications it emitted into the shared state.
        /// Guarded by the plugins' own sentinel conditions so reconnecting clients never
        /// duplicate deals/shuffles.</summary>
        Task REng_GameState_RunAutoStartManipulations();

        // UI events
        Task REng_Input_Click(Move move);
        /// <summary>
        /// Unlike a single click, the double click reports whether it was acted on.
        /// </summary>
        Task<bool> REng_Input_DoubleClick(Move move);
        Task REng_Input_ButtonClick(int containerIndex, int groupIndex, int sequenceIndex);
        // Programmatic label set — the rule plugin writes its precomputed helper text into
        // a LabelComponent directly.
        void REng_Input_SetLabelValue(int containerIndex, int groupIndex, int sequenceIndex, string text);
        /// <summary>
        /// selections maps each dialog field to the value the player chose.
        /// </summary>
        Task REng_Input_DialogResult(string dialogId, Dictionary<string, string> selections);

        // State queries
        StateV2 REng_GetState();

        /// <summary>Every hand component whose sort target is this site, each with its
        /// live sort preview.</summary>
        UiSortHandPreview REng_UiSortHandPreview(int site);

        // Input API: cards were dragged from `source` to a drop target.
        // The engine derives the move type, asks the validator for a verdict,
        // and returns the result.
        DragResultV2 REng_Input_Drag(List<Card> cards, CardLocation source);

        /// <summary>Autoplay brain: asks the rule stack for ONE fresh move, chosen from the
        /// engine state at call time. Pure — nothing is executed. Returns null when no
        /// checker plugin has a rule for the state.</summary>
        AutoplayAction RequestAutoplayAction(int playerSite);

        /// <summary>Human-readable description of the pending autoplay rule process,
        /// for autoplay log diagnostics.</summary>
        string DescribeAutoplayProgress();

        /// <summary>Autoplay candidate menu: every move the rule stack is willing to offer
        /// for this state. Pure, state-read-only. Empty when nothing is legal now.</summary>
        IReadOnlyList<AutoplayAction> RequestAutoplayCandidates(int playerSite);

        // --- default implementations for hosts that predate these hooks ---
        public bool REng_OutboundTurnRecorded(string payload) => true;
        /// <summary>
        /// Default for hosts without these hooks: no plugin public states, which gives
        /// GameContinuations.Read nothing to offer.
        /// </summary>
        public Dictionary<string, string> REng_GetPluginPublicStates() => new();

        // Unconsumed per-seat turn countdowns, for client hint rendering.
        public IReadOnlyList<lanrovel.plugins.ruleengine.TurnTimer> REng_GetTurnTimers() => System.Array.Empty<lanrovel.plugins.ruleengine.TurnTimer>();

        // Help hint: asks the engine for a hint for the calling seat.
        // direction: 0=TOOLTIP, 1=NEXT, 2=PREV.
        // Returns true when a displayable hint was delivered.
        public Task<bool> REng_Input_Hint(int seat, int direction) => Task.FromResult(false);

        // Returns the text of a label component, or null when unavailable.
        public string? GetLabelValue(int groupIndex, int sequenceIndex = 0, int containerIndex = 0) => null;

        // Milliseconds the UI should wait before rendering each move coming from a pending
        // plugin manipulation. 0 = no pacing (default).
        public int ManipulationAnimationPacingMs { get => 0; set { } }

        // Hint dialog gate: false = never show an engine-driven hint dialog.
        public bool HintsAllowedByPlayfield { get => true; set { } }

        // Hint dialog gate: false = never show an engine-driven hint dialog.
        public bool HintsAllowedByTable { get => true; set { } }

        /// <summary>
        /// The defaults below report no timestamp, no rejection reason and an empty JSON array of
        /// auto-start diagnostics.
        /// </summary>
        public DateTime? ApplyingTurnTimestamp => null;
        public string? LastMoveRejectReason => null;
        public string? ExplainMoveRejection(Move move) => null;
        public string GetAutoStartDiagnosticsJson() => "[]";

    }
}
