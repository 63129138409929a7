/*
 * Connects a host game controller (the adapter) to a roster of rule plugins, and keeps one
 * GameSession that holds card state, card locations and a game-flow state machine. Initialization
 * builds the session, seats and containers from host components; shuffle and distribute then place
 * the deck cards. Input entry points (drag, double click, moves, buttons, dialogs, hints) validate
 * against constraint plugins, apply changes through the card location manager, play derived steps
 * back to the UI and hand turns to the submitter. Server turns go through the applier, and a
 * derived step that cannot be reproduced marks the turn ledger as diverged. The helpers built in
 * the constructor share the ledger, seat roster, label store and one turn-stream lock, and most of
 * them read the session through lambdas, so they follow the fresh session each Initialize
 * installs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Globalization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using DORROVAN.Core.Component;
using lanrovel.shared.BGUI;
using lanrovel.plugins;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using lanrovel.plugins.manipulators;

using lanrovel.plugins.stateupdater;

/// <summary>
/// The rule engine for card games. Validates drags and moves against the container
/// constraint plugins, deals and shuffles decks, runs auto-complete, auto-play, hint and
/// button/dialog plugins, and submits every accepted move as a turn.
/// </summary>
internal class RuleEngineImpl : lanrovel.plugins.interfaces.IRuleEngine, IPlayerAware, IPlaybackEffects, ITurnExecution, ITurnApplyOps
{
    /// <summary>
    /// Logging sink used by LogMessage and a constructor argument of the codec, diagnostics,
    /// submitter, recovery and pipeline; the constructor rejects null before building any of them.
    /// </summary>
    protected ISystemUtils systemUtils;
    /// <summary>
    /// Host bridge for card moves, UI updates, state syncs and component queries. Initialize
    /// returns early when it is null, while most other members call it directly, and the
    /// constructor passes it on without a null check.
    /// </summary>
    protected IRuleEngineUpdates gameController_adapter;
    /// <summary>
    /// Host component list. Initialize replaces it with the adapter's current list, and
    /// REng_Structural_AddComponent appends to it; it is the input for building containers in
    /// EstablishStateV2FromDorrovanComponents.
    /// </summary>
    protected List<DorrovanComponentInfo> dorrovanComponents = new List<DorrovanComponentInfo>();

    // The whole game position: state + cards + fsm, owned together and replaced as a unit by BindState.
    private GameSession _session;
    /// <summary>
    /// One roster shared by the codec, diagnostics, board contexts, submitter, recovery, pipeline
    /// and applier. Initialize records it and InitializeServerRelated updates it, so every helper
    /// sees the same seats.
    /// </summary>
    private readonly SeatRoster _seats = new SeatRoster();
    /// <summary>
    /// Plugin factories grouped by role; the constructor throws when it is null, and built-in
    /// manipulations are created from its ShuffleDeck, SortHand and DealCards groups.
    /// </summary>
    private readonly PluginRoster _plugins;
    /// <summary>
    /// Victory and game-over flags. ProcessMoveInternal updates them, REng_Core_UpdateConstraints
    /// reads them, and each new GameFlowFsm receives this same instance, which the submitter's
    /// game-over check reads through the fsm.
    /// </summary>
    private readonly GameStatus gameStatus;
    private readonly ISortHandManipulatorHost _sortHandManipulatorHost;
    /// <summary>
    /// The caller's list object, not a copy: the constructor appends the built-in manipulations to
    /// it, so the caller's list grows too.
    /// </summary>
    private readonly List<IManipulation> _manipulationList;
    private readonly ManipulationPipeline _manipulations;
    /// <summary>
    /// Lives as long as the engine and receives the session's state version on each hint request
    /// from CollectButtonClickResult.
    /// </summary>
    private readonly lanrovel.lib.RuleEngine.Autoplay.GenericHintCycler _hintCycler = new lanrovel.lib.RuleEngine.Autoplay.GenericHintCycler();
    private readonly IGameStateUpdater _gameStateUpdater;
    /// <summary>
    /// Label values keyed by container, group and sequence. Initialize clears it, label steps in
    /// playback streams and manipulation hosts write to it, and the seat autoplay strategy is read
    /// from group 14 with the seat as container index.
    /// </summary>
    private readonly EngineLabelStore _labels = new EngineLabelStore();
    private readonly TurnPayloadCodec _payloadCodec;
    private readonly EngineDiagnostics _diagnostics;
    private readonly BoardContextFactory _boardContexts;
    private readonly TurnSubmitter _submitter;
    private readonly RejectionRecovery _recovery;
    private readonly TurnStreamApplier _applier;

    public const int LogLevelError = 1;
    public const int LogLevelWarning = 2;
    public const int LogLevelInfo = 3;
    public const int LogLevelDebug = 4;

    /// <summary>
    /// Cleared at the start of each auto-start pass and filled with one dictionary per fired
    /// manipulation; GetAutoStartDiagnosticsJson serializes it as it stands.
    /// </summary>
    private readonly List<Dictionary<string, object>> _autoStartDiagnostics = new List<Dictionary<string, object>>();
    /// <summary>
    /// Reset to null at the start of component validation and set to a reject code or to the
    /// validator's message on refusal. REng_Core_DoMove clears it again when validation passed but
    /// execution refused the move.
    /// </summary>
    internal string LastRejectReason;
    /// <summary>
    /// Label group that holds each seat's autoplay strategy name; ReadSeatStrategy uses the seat as
    /// the container index.
    /// </summary>
    private const int AutoplayStrategyLabelGroup = 14;
    /// <summary>
    /// Button group handled as the hint button: it is gated by the hint flags, answered by the
    /// generic hint cycler as a fallback, and used by REng_Input_Hint.
    /// </summary>
    private const int HintButtonGroup = 55;
    /// <summary>
    /// Turn ledger shared with the submitter, applier, recovery, diagnostics and board contexts. It
    /// supplies player-move counts for contexts and carries the divergence flag raised by
    /// MarkDiverged in this class.
    /// </summary>
    private readonly TurnLedger _ledger = new TurnLedger();
    /// <summary>
    /// Handed to the submitter and applier and locked here in REng_GetTurnTimers, so timer
    /// resolution and the helpers that take this lock use one monitor.
    /// </summary>
    private readonly object _turnStreamLock;
    /// <summary>
    /// Observes each turn the submitter records and the applier applies through the onRecorded and
    /// onApplied callbacks; it is reset on Initialize and on ResetTurnHistory.
    /// </summary>
    private readonly TurnTimerAnchors _timerAnchors;

    /// <summary>
    /// Null-tolerant views of the session, for code that checks for absence; the Require variants
    /// below throw InvalidOperationException instead.
    /// </summary>
    private lanrovel.plugins.models.StateV2 gameStateV2 => _session?.State;
    private lanrovel.plugins.interfaces.ICardLocationManagerV2 cardLocationManagerV2 => _session?.Cards;
    /// <summary>
    /// Throws when no Initialize has installed a session yet; the RequireFsm variant also throws
    /// after the early-return updater path of Initialize, which installs no fsm.
    /// </summary>
    private GameSession RequireSession() =>
        _session ?? throw new System.InvalidOperationException("engine is not initialized; call REng_GameState_Initialize first");
    private lanrovel.plugins.models.StateV2 RequireGameState() =>
        _session?.State ?? throw new System.InvalidOperationException("gameStateV2 is not initialized; call REng_GameState_Initialize first");
    private lanrovel.plugins.interfaces.ICardLocationManagerV2 RequireCardLocationManager() =>
        _session?.Cards ?? throw new System.InvalidOperationException("cardLocationManagerV2 is not initialized");
    private GameFlowFsm RequireFsm() =>
        _session?.Fsm ?? throw new System.InvalidOperationException("_fsm is not initialized; call InitializeServerRelated first");

    // Pause per card when a manipulation animates its settle.
    public int ManipulationAnimationPacingMs { get; set; }
    // The timestamp of the server turn currently being applied.
    public DateTime? ApplyingTurnTimestamp { get; internal set; }

    /// <summary>
    /// Exposes the shared roster internally; the manipulation host below reads seat, player count
    /// and target count from the same object.
    /// </summary>
    internal SeatRoster Seats => _seats;

    /// <summary>
    /// Sets a rules-engine label value directly in the label store (test hook).
    /// </summary>
    public void TEST_SetLabel(int groupIndex, int containerIndex, string value,
        int sequenceIndex = 0)
        => _labels.Set(containerIndex, groupIndex, sequenceIndex, value);

    /// <summary>
    /// Stable digest of the card state this engine believes: container composition, card guids,
    /// and face state. Used to detect a diverged replica.
    /// </summary>
    public string TEST_StateDigest() => _diagnostics.StateDigest();

    /// <summary>
    /// Reads the current value of a rules-engine label by its identity — (groupIndex, sequenceIndex,
    /// containerIndex) — from the live label store. Returns null when no value has been set yet.
    /// </summary>
    public string GetLabelValue(int groupIndex, int sequenceIndex = 0, int containerIndex = 0)
        => _labels.Get(groupIndex, sequenceIndex, containerIndex);

    /// <summary>
    /// The order of construction matters. Dependencies of later helpers come first, the
    /// manipulation list must be complete before each member is initialized and before the
    /// pipeline's registry wraps it, and helpers that need the session get a lambda, because no
    /// session exists until REng_GameState_Initialize runs.
    /// </summary>
    public RuleEngineImpl(ISystemUtils systemUtils,
        IRuleEngineUpdates adapter,
        List<IManipulation> manipulationList,
        IGameStateUpdater gameStateUpdater,
        PluginRoster plugins)
    {
        // Assigned first because the codec, diagnostics and the LogMessage call further down all
        // use it.
        this.systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
        _payloadCodec = new TurnPayloadCodec(this.systemUtils, _seats);
        // Diagnostics and board contexts read state through a lambda, so after Initialize replaces
        // the session they see the new state without being rebuilt.
        _diagnostics = new EngineDiagnostics(
            () => gameStateV2, _labels, _seats, _ledger, this.systemUtils);
        _boardContexts = new BoardContextFactory(
            () => gameStateV2, _ledger, _labels, _seats);
        _turnStreamLock = new object();
        // TimerPluginStates reads _manipulations, which is assigned later in this constructor, so
        // the anchors must not call it before construction finishes.
        _timerAnchors = new TurnTimerAnchors(
            TimerPluginStates, _payloadCodec.TurnRecordsMatch);
        // The game-over check goes through RequireFsm, so it throws when a submission asks for it
        // before InitializeServerRelated has installed an fsm. A game-over report is skipped
        // whenever a state updater is present.
        _submitter = new TurnSubmitter(adapter, _ledger, _seats, _diagnostics, this.systemUtils,
            () => RequireFsm()._gameStatus.IsGameOver,
            skipGameOverReport: gameStateUpdater != null,
            turnStreamLock: _turnStreamLock,
            onRecorded: _timerAnchors.Observe);
        this.gameController_adapter = adapter;
        // LogMessage runs here before the plugin roster is checked; it needs only systemUtils and
        // the seat roster, both already set.
        LogMessage(this, "RuleEngineImpl initialized");
        this._plugins = plugins ?? throw new ArgumentNullException(nameof(plugins));
        _gameStateUpdater = gameStateUpdater;
        this.gameStatus = new GameStatus(this);
        this._manipulationList = manipulationList;
        // Created before the manipulations are initialized, because InitializeFromPlugin receives
        // this wrapper as the engine surface.
        this._sortHandManipulatorHost = new SortHandManipulatorHostImpl(this);
        // The built-in manipulations ride the same plugin roster as the rest of the engine.
        if (_plugins.ShuffleDeck.Count > 0)
            _manipulationList.Add(new lanrovel.plugins.manipulators.ShuffleDeckManipulation(_plugins.ShuffleDeck));
        if (_plugins.SortHand.Count > 0)
            _manipulationList.Add(new lanrovel.plugins.manipulators.SortHandManipulation(_plugins.SortHand));
        var dealCardsManipulation = new lanrovel.plugins.manipulators.DealNCardsManipulation(_plugins.DealCards);
        _manipulationList.Add(dealCardsManipulation);
        var takeTricksRegistry = new lanrovel.plugins.manipulators.TakeTricksRegistry();
        _manipulationList.Add(takeTricksRegistry);
        // Every entry, including the ones the caller supplied, is initialized with the same host
        // wrapper; a null entry would throw a NullReferenceException here, because the loop has no
        // null check.
        foreach (var manipulation in _manipulationList)
        {
            manipulation.InitializeFromPlugin(_sortHandManipulatorHost);
        }

        // Recovery receives the engine twice, once for each of two interfaces the engine
        // implements explicitly further down, plus a lambda for the current session.
        _recovery = new RejectionRecovery(
            _ledger, _plugins, _payloadCodec, () => _session, this, this, this.systemUtils, _seats);
        // The pipeline gets a getter and a setter for ManipulationAnimationPacingMs, so
        // manipulations can read the pacing and also change it.
        _manipulations = new ManipulationPipeline(
            new lanrovel.plugins.manipulators.ManipulationRegistryImpl(_manipulationList),
            _manipulationList, _plugins, () => _session, _boardContexts, _submitter,
            adapter, this, this.systemUtils, _seats,
            () => ManipulationAnimationPacingMs, v => ManipulationAnimationPacingMs = v);

        // The applier sets ApplyingTurnTimestamp through the callback while it applies a server
        // turn, and shares the turn-stream lock and timer observer with the submitter.
        _applier = new TurnStreamApplier(
            _ledger, _seats, _payloadCodec, _diagnostics, _recovery, _manipulations,
            _boardContexts, _plugins, () => _session,
            adapter, this, this, this, this.systemUtils,
            v => ApplyingTurnTimestamp = v,
            turnStreamLock: _turnStreamLock,
            onApplied: _timerAnchors.Observe);
    }

    /// <summary>
    /// Removes autocompletes vetoed by the playfield and logs the outcome.
    /// </summary>
    private void FilterAutoCompleteByPlayfield()
    {
        // Both arguments tolerate a missing session. Initialize calls this after state is bound on
        // both of its paths, and the playfield's answer is logged.
        LogMessage(this, _plugins.ApplyPlayfieldFilter(
            gameStateV2?.Containers, gameStateV2?.GridRuntimes));
    }

    /// <summary>
    /// Collects visual hint steps from plugins enabled on the source and destination containers.
    /// </summary>
    public List<AutoCompleteStep> CollectVisualHintSteps(lanrovel.plugins.models.Move move)
    {
        // Returns an empty, non-null list when no visual-hint plugin or no state exists, so
        // callers can AddRange the result directly.
        var hints = new List<AutoCompleteStep>();
        if (_plugins.VisualHints.Count == 0 || gameStateV2?.Containers == null) return hints;

        ContainerDto sourceContainer = null, destContainer = null;
        foreach (var c in RequireGameState().Containers)
        {
            // No break inside the loop: when several containers share an address, the last one
            // wins. When source and destination are the same address, both variables point at one
            // container, which is then visited twice below.
            if (c.Address.ComponentType == move.Source.ComponentType && 
                c.Address.SiteIndex == move.Source.ContainerIndex && 
                c.Address.GroupIndex == move.Source.GroupIndex && 
                c.Address.SequenceIndex == move.Source.SequenceIndex) 
                sourceContainer = c;

            if (c.Address.ComponentType == move.Destination.ComponentType && 
                c.Address.SiteIndex == move.Destination.ContainerIndex && 
                c.Address.GroupIndex == move.Destination.GroupIndex && 
                c.Address.SequenceIndex == move.Destination.SequenceIndex) 
                destContainer = c;
        }

        // Host components are fetched fresh on every call and keyed by ComponentId; a later
        // duplicate id overwrites an earlier one, and components with an empty id are left out.
        var dorrovanComponents = gameController_adapter.GetDorrovanComponentsInfoV2();
        var componentMap = new Dictionary<string, DorrovanComponentInfo>();
        foreach (var c in dorrovanComponents) 
            if (!string.IsNullOrEmpty(c.ComponentId)) componentMap[c.ComponentId] = c;

        foreach (var container in new[] { sourceContainer, destContainer })
        {
            if (container != null && !string.IsNullOrEmpty(container.ContainerId) && componentMap.TryGetValue(container.ContainerId, out var comp))
            {
                // EnabledPlugins comes from the host component's properties here, whereas
                // CollectAutoSortSteps reads the container's own Props.
                var enabledStr = comp.Properties.TryGetValue("EnabledPlugins", out var val) ? val : "";
                if (string.IsNullOrEmpty(enabledStr)) continue;

                foreach (var factory in _plugins.VisualHints)
                {
                    // A plain substring test, so an enabled name such as "GlowPlus" also enables a
                    // factory named "Glow".
                    if (!enabledStr.Contains(factory.Name)) continue;

                    var pConfigProps = new Dictionary<string, object>();
                    // Per-plugin settings use keys shaped like "pluginConfig:Name:key"; for
                    // example, "pluginConfig:Glow:color" becomes the config key "color" with the
                    // same value.
                    var prefix = $"pluginConfig:{factory.Name}:";
                    foreach (var kvp in comp.Properties) 
                        if (kvp.Key.StartsWith(prefix)) pConfigProps[kvp.Key.Substring(prefix.Length)] = kvp.Value;
                    var pConfig = new PluginConfig(pConfigProps);

                    // A throwing plugin is logged as a warning and skipped, and the remaining
                    // plugins and containers still run.
                    try 
                    {
                        var steps = factory.CreateInstance(pConfig).OnContainerChanged(container);
                        if (steps != null) hints.AddRange(steps);
                    }
                    catch (Exception ex) { LogMessage(this, $"[VisualHint] {factory.Name} error: {ex.Message}", LogLevelWarning); }
                }
            }
        }
        return hints;
    }

    /// <summary>
    /// Auto-sorts hands on the move's source and destination containers and collects those steps.
    /// </summary>
    public List<AutoCompleteStep> CollectAutoSortSteps(lanrovel.plugins.models.Move move)
    {
        var results = new List<AutoCompleteStep>();
        if (gameStateV2?.Containers == null) return results;

        var locations = new[] { move.Source, move.Destination };
        for (int i = 0; i < locations.Length; i++)
        {
            var loc = locations[i];
            // The first container whose component type, site, group and sequence all match is the
            // one used.
            var container = RequireGameState().Containers.FirstOrDefault(c => 
                c.Address.ComponentType == loc.ComponentType && 
                c.Address.SiteIndex == loc.ContainerIndex && 
                c.Address.GroupIndex == loc.GroupIndex && 
                c.Address.SequenceIndex == loc.SequenceIndex);
            // A container with 0 or 1 cards has no order to change, so it is skipped, and so is a
            // container without Props.
            if (container?.Cards == null || container.Cards.Count <= 1 || container.Props == null) continue;

            if (!container.Props.TryGetValue("EnabledPlugins", out var enabledStr)) continue;

            // The first SortHand factory, in roster order, whose name appears as a substring of
            // the EnabledPlugins text does the sorting.
            ITypedRuleFactory<ISortHand> sorter = null;
            foreach (var f in _plugins.SortHand) 
                if (enabledStr.Contains(f.Name)) { sorter = f; break; }
            if (sorter == null) continue;

            var sortedCards = sorter.CreateInstance(PluginConfig.Empty).SortHand(container.Cards);

            // Compares guids position by position; when the sorted order equals the current one,
            // no step is produced and state is left as it is.
            bool orderChanged = false;
            for (int j = 0; j < container.Cards.Count; j++)
            {
                if (container.Cards[j].CardGuid != sortedCards[j].CardGuid) { orderChanged = true; break; }
            }
            if (!orderChanged) continue;

            // The container's card list is reordered in place, and the session is told that state
            // changed, before the step is returned.
            container.Cards.Clear();
            container.Cards.AddRange(sortedCards);
            _session?.NoteStateMutation();

            // Source and destination are both the sorted container, and the step carries the whole
            // sorted list as its cards.
            var autoSortMove = new lanrovel.plugins.models.Move { MoveType = lanrovel.plugins.models.MoveTypes.UpdateBoardState, Cards = sortedCards };
            autoSortMove.Source = new CardLocation { ComponentType = container.Address.ComponentType, ContainerIndex = container.Address.SiteIndex, GroupIndex = container.Address.GroupIndex, SequenceIndex = container.Address.SequenceIndex };
            autoSortMove.Destination = new CardLocation { ComponentType = container.Address.ComponentType, ContainerIndex = container.Address.SiteIndex, GroupIndex = container.Address.GroupIndex, SequenceIndex = container.Address.SequenceIndex };
            
            results.Add(AutoCompleteStep.MakeMove(autoSortMove));
        }

        return results;
    }

    public void LogMessage(object caller, string message, int level = LogLevelInfo,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        // Callers that are not IPlayerAware, such as the nested GameStatus, log with an empty
        // player name; the member, file and line come from the caller attributes.
        string callerName = GetPlayerNameFromCaller(caller);
        systemUtils.LogConsolePrintWithCaller(message, level, memberName, filePath, lineNumber, callerName);
    }

    private string GetPlayerNameFromCaller(object caller)
    {
        if (caller is IPlayerAware playerAware)
        {
            return playerAware.GetPlayerNameForLogging();
        }
        return "";
    }

    /// <summary>
    /// Part of IPlayerAware interface. Returns the player name for logging purposes.
    /// </summary>
    public string GetPlayerNameForLogging()
    {
        return _seats.MyLoggingName();
    }

    /// <summary>
    /// Handles single card clicks registered by the UI (primarily left click).
    /// </summary>
    public Task REng_Input_Click(Move move)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes a new text value to a rules-UI label container.
    /// </summary>
    public void REng_Input_SetLabelValue(int containerIndex, int groupIndex, int sequenceIndex, string text)
    {
        // A null text is stored as an empty string. The label store is written before the adapter
        // call, so later reads see the new value even when the adapter is null.
        string labelText = text ?? string.Empty;
        var update = new UIUpdate { ComponentType = "Label", ContainerIndex = containerIndex, GroupIndex = groupIndex, SequenceIndex = sequenceIndex, Text = labelText };
        _labels.Set(update);
        gameController_adapter?.UpdateUIState(update);
    }

    public async Task<bool> REng_Input_DoubleClick(Move move)
    {
        // Only a single card can be flipped by a double click.
        if (move.Cards.Count == 1)
        {
            var topCard = move.Cards[0];
            LogMessage(this, $" Flipped card {CardUtilities.GetCardString(topCard)} ");

            // The flip is accepted only when the source pile's last card has the same rank and
            // suit as the clicked card; an empty pile or any other card returns false with nothing
            // changed.
            var pile = GetPile(move.Source);
            Move autoCompleteMove;
            if (pile.Count > 0)
            {
                var lastCard = pile.Last();
                if (CardIdentity.RankOf(lastCard) == CardIdentity.RankOf(topCard) && 
                    CardIdentity.SuitOf(lastCard) == CardIdentity.SuitOf(topCard))
                {
                    // The clicked card first copies the pile card's flags, so the toggle below
                    // flips the face the engine actually holds; a face-down pile card ends face
                    // up.
                    topCard.IsMovable = lastCard.IsMovable;
                    topCard.IsFaceUp = lastCard.IsFaceUp;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            topCard.IsMovable = true;
            topCard.IsFaceUp = !topCard.IsFaceUp;

            // Source and destination are the same pile, so validation in ProcessMoveInternal
            // checks the flip against that pile's own constraints.
            autoCompleteMove = new Move {
                MoveType = MoveTypes.FlipCard,
                Cards = new List<Card>(1) { topCard },
                Source = move.Source,
                Destination = move.Source
            };

            // ProcessCompleteMove validates, executes and submits the flip; the card update is
            // sent to the host only after that succeeds.
            if (await ProcessCompleteMove(autoCompleteMove))
            {
                gameController_adapter.UpdateCardState(topCard, move.Source);
                LogMessage(this, $" Flipped card {CardUtilities.GetCardString(topCard)} ");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sparse-grid host of the current session; a move opens one execution scope on it.
    /// </summary>
    private lanrovel.plugins.models.SparseGridHost SparseGridHost => _session?.SparseGridHost;
    /// <summary>
    /// Returns a do-nothing scope when there is no session or sparse-grid host, so callers can
    /// always wrap a move in a using statement.
    /// </summary>
    internal IDisposable BeginMoveExecutionScope()
        => SparseGridHost?.BeginMoveExecutionScope() ?? NoopScope.Instance;
    /// <summary>
    /// One shared instance, because disposing it does nothing.
    /// </summary>
    private sealed class NoopScope : IDisposable { public static readonly NoopScope Instance = new(); public void Dispose() { } }

    public void REng_GameState_Initialize(string myPlayerUid, List<Rule_Engine_Player> players, string initialRestartCommand)
    {
            LogMessage(this, "REng_GameState_Initialize()");
            // Returns before anything is cleared, so an engine without an adapter keeps its
            // previous session, labels and timers.
            if (gameController_adapter == null)
            {
                LogMessage(this, $"gameController_adapter not initialized", LogLevelError);
                return;
            }

        // Labels and timer anchors from the previous game are cleared before the new session is
        // built.
        _labels.Clear();
        _timerAnchors.Reset();

        // Each manipulation's reset is isolated: a throw is logged as a warning and the other
        // manipulations still reset.
        if (_manipulationList != null)
        {
            foreach (var manipulation in _manipulationList)
            {
                try
                {
                    manipulation?.OnGameStateReset();
                }
                catch (Exception ex)
                {
                    LogMessage(this, $"[Initialize] OnGameStateReset failed for {manipulation?.GetType().Name}: {ex.Message}", LogLevelWarning);
                }
            }
        }

        // A null players list is treated as empty, so the target count becomes 0.
        if (players == null)
        {
            players = new List<Rule_Engine_Player>();
        }

        int targetPlayerCount = players.Count;

        // A fresh session per Initialize.
        _session = new GameSession(this, gameController_adapter);
        _seats.Record(myPlayerUid, players, targetPlayerCount);
        LogMessage(this, $"[REng_GameState_Initialize] TargetPlayerCount={_seats.TargetPlayerCount} (from players list, may include placeholders)");

        // The state updater, when present, owns game-state construction.
        if (_gameStateUpdater != null)
        {
            _gameStateUpdater.InitializePlayers(players.Select(p => p.PlayerUid).ToArray());
            dorrovanComponents = gameController_adapter.GetDorrovanComponentsInfoV2();
            if (dorrovanComponents.Count == 0)
            {
                _session.BindState(_gameStateUpdater.CreateInitialState());
                FilterAutoCompleteByPlayfield();
                return; // Fresh game state created by updater
            }
            // An empty state with seed 0 is bound first; containers are added later from host
            // components.
            _session.BindState(new StateV2(new List<ContainerDto>(), new List<MoveBase>(), 0));
        }
        else
        {
            _session.BindState(new StateV2(new List<ContainerDto>(), new List<MoveBase>(), 0));
        }
        // Installs the updater's initial state only when the host has no deck information and an
        // updater exists.
        InitializeThisGameState(players, targetPlayerCount);
        // Installs and restarts the fsm and resolves the seats before the restart command and
        // containers are handled.
        InitializeServerRelated(players);

        // The restart command is only submitted, through the edit-command path, and runs before
        // the containers are established below.
        if (initialRestartCommand != null && initialRestartCommand.Length > 0)
            REng_Core_DoEditCommand(initialRestartCommand);

        try
        {
            // Components are fetched again and containers built from them; any failure is logged
            // and rethrown, which leaves the new session only partly built.
            var gameStateComponents = gameController_adapter.GetDorrovanComponentsInfoV2();
            dorrovanComponents = gameStateComponents;
            EstablishStateV2FromDorrovanComponents();
            
            LogMessage(this, $"[V2] REng_GameState_Initialize: StateV2 established successfully");
        }
        catch (Exception e)
        {
            LogMessage(this, $"[V2] REng_GameState_Initialize: V2 setup failed: {e.Message}", LogLevelError);
            throw;
        }

        // The playfield filter runs once the containers exist, so it sees the final container set.
        FilterAutoCompleteByPlayfield();

        LogMessage(this, $"[V2] REng_GameState_Initialize: Calling V2 SyncGameState");
        // The host receives the full state before the card sanity check runs.
        gameController_adapter.SyncGameState_v2(RequireGameState());
        
        LogMessage(this, $"[V2] REng_GameState_Initialize: V2 SyncGameState completed");

        LogMessage(this, $"[V2] REng_GameState_Initialize: finalized ");

        LogMessage(this, $"[V2] REng_GameState_Initialize: Performing post-initialization sanity check");
        // Final sanity check to ensure container cards match game state
        RequireCardLocationManager().PerformCardStateSanityCheckAfterInitialize();
    }

    // Without deck information from the host, the state updater builds the initial state.
    private void InitializeThisGameState(List<Rule_Engine_Player> players, int playerCount)
    {
        // Does nothing when the host provides deck information; only when decks are absent and an
        // updater exists is the state replaced.
        var dorrovanDecksInformation = gameController_adapter.GetDecksInformation();
        if (dorrovanDecksInformation == null || dorrovanDecksInformation.Count == 0)
        {
            if (_gameStateUpdater != null)
            {
                LogMessage(this, $"GameStateUpdater available - using it to initialize decks", LogLevelDebug);
                RequireSession().BindState(_gameStateUpdater.CreateInitialState());
            }
            else
            {
                LogMessage(this, $"No decks found in DORROVAN", LogLevelWarning);
            }
        }
    }

    /// <summary>
    /// Installs a fresh game-flow state machine, restarts it and resolves the player seats.
    /// </summary>
    private void InitializeServerRelated(List<Rule_Engine_Player> players)
    {
        // Each fsm gets the shared GameStatus and is installed on the current session before
        // HandleRestart runs.
        var fsm = new GameFlowFsm(gameStatus, this);
        RequireSession().InstallFsm(fsm);
        fsm.HandleRestart();

        // A null players list becomes an empty one. An empty roster is logged as an error and the
        // method stops, while a failed self-lookup is only logged.
        _seats.Update(players ?? new List<Rule_Engine_Player>());

        if (_seats.PlayerCount == 0)
        {
            LogMessage(this, $"Restart Error: Rule Engine players list is empty", LogLevelError);
            return;
        }
        else if (!_seats.TryResolveMySeat())
        {
            LogMessage(this, $"Restart Error: we did not find ourselves in the players list", LogLevelError);
        }
    }

    /// <summary>
    /// Stores the seed, publishes it on the seed label, and (without a state updater) records a
    /// seed move and shuffles the stock deck with the first ShuffleDeck plugin.
    /// </summary>
    public void REng_GameState_Shuffle(int seed)
    {
        // The seed is stored and published even when a state updater will return below, so the
        // label and the stored seed match on both paths.
        if (gameStateV2 != null) RequireGameState().Seed = seed;
        
        // Invariant culture keeps the label text stable across locales; for example, seed -42 is
        // shown as "-42".
        var seedUpdate = new UIUpdate { ComponentType = "Label", ContainerIndex = 0, GroupIndex = 13, SequenceIndex = 0, Text = seed.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        _labels.Set(seedUpdate);
        gameController_adapter?.UpdateUIState(seedUpdate);

        // Any nonzero seed sets the raw "__gameLogDetail" entry to "full"; seed 0 leaves it
        // unchanged.
        if (seed != 0) _labels.SetRaw("__gameLogDetail", "full");

        // The state updater handles deck initialization itself.
        if (_gameStateUpdater != null) return;

        LogMessage(this, "[V2] REng_GameState_Shuffle()");

        // Without containers there is nothing to shuffle; the seed move below is not recorded and
        // the fsm is not triggered.
        if (gameStateV2 == null || RequireGameState().Containers == null || RequireGameState().Containers.Count == 0)
        {
            LogMessage(this, "[V2] No V2 containers to shuffle", LogLevelWarning);
            return;
        }

        RequireGameState().Seed = seed;

        // The seed move is appended before the stock is checked, so it stays in history even when
        // no stock cards or ShuffleDeck plugin are found and the fsm is not triggered.
        var shuffleMove = new SeedMove { MoveType = MoveTypes.SeedValue, SeedValue = seed };
        RequireGameState().MovesSinceStart.Add(shuffleMove);
        
        // Find the stock deck container
        var stockContainer = RequireGameState().Containers.FirstOrDefault(c => (c.ContainerType == "DeckOfCards" || c.ContainerType == "DeckOfCustomCards") && c.ContainerSubType == "");
        if (stockContainer == null || stockContainer.Cards == null || stockContainer.Cards.Count == 0)
        {
            LogMessage(this, "[V2] No cards found in stock container to shuffle", LogLevelWarning);
            return;
        }

        // Shuffle using registered ShuffleDeck plugin
        if (_plugins.ShuffleDeck.Count == 0)
        {
            LogMessage(this, "[V2] No ShuffleDeck plugins available", LogLevelWarning);
            return;
        }

        // Only the first registered ShuffleDeck plugin is used; it receives the stock cards and
        // the seed, and its result replaces the stock's cards.
        var shuffledCards = _plugins.ShuffleDeck[0].CreateInstance(PluginConfig.Empty).ShuffleDeck(stockContainer.Cards, seed);
        RequireCardLocationManager().UpdateContainerCards(stockContainer.Address, shuffledCards);
        
        LogMessage(this, $"[V2] Shuffled {shuffledCards.Count} cards with seed {seed}");
        LogMessage(this, $"StateV2 dump at end of Shuffle: {RequireGameState().ToString()}", LogLevelDebug);
        // GameInitialized fires only after a shuffle has been applied.
        RequireFsm().FireTrigger_GameInitialized();
    }
    
    /// <summary>
    /// Diagnostics from the most recent autostart pass: which manipulation ran, what it moved,
    /// whether it reported success and any error.
    /// </summary>
    public string GetAutoStartDiagnosticsJson() => JsonConvert.SerializeObject(_autoStartDiagnostics);

    public async Task REng_GameState_RunAutoStartManipulations()
    {
        if (_manipulationList == null)
        {
            return;
        }

        // Diagnostics from an earlier pass are dropped, so the JSON describes only this run.
        _autoStartDiagnostics.Clear();
        // Null entries and manipulations without auto-start are skipped. Ties in AutoStartOrder
        // are broken by ordinal type name, so DealNCardsManipulation runs before
        // ShuffleDeckManipulation at the same order.
        var autoStartManipulations = _manipulationList
            .Where(m => m != null && m.AutoStartOnGameSetup)
            .OrderBy(m => m.AutoStartOrder)
            .ThenBy(m => m.GetType().Name, StringComparer.Ordinal)
            .ToList();
        foreach (var manipulation in autoStartManipulations)
        {
            var autoStartFunctionUID = manipulation.AutoStartFunctionUID;
            // A manipulation without a function uid is skipped, and it gets no diagnostics entry.
            if (string.IsNullOrEmpty(autoStartFunctionUID))
            {
                continue;
            }

            // Each command gets a fresh guid and a UTC round-trip timestamp, and is attributed to
            // this seat's uid with the AUTO_START context.
            var command = new ManipulationCommand
            {
                FunctionUID = autoStartFunctionUID,
                CommandGuid = Guid.NewGuid().ToString(),
                UserID = _seats.MyUid,
                Timestamp = DateTime.UtcNow.ToString("o"),
                Context = "AUTO_START"
            };

            // Card counts, faces and labels are captured before execution, so the diffs and the
            // auto-complete passes below compare against the pre-manipulation board.
            var cardCountsBefore = _manipulations.SnapshotCardCounts();
            var cardFacesBefore = _manipulations.SnapshotCardFaces();
            var labelsBefore = _labels.Snapshot();
            var pluginConfig = _manipulations.BuildAutoStartConfig(manipulation);

            LogMessage(this, $"[AutoStart] Firing {manipulation.GetType().Name}.{autoStartFunctionUID}");
            var diag = new Dictionary<string, object>
            {
                ["plugin"] = manipulation.GetType().Name,
                ["functionUid"] = autoStartFunctionUID,
                ["success"] = false,
                ["cardsMoved"] = 0,
                ["containersChanged"] = new List<Dictionary<string, object>>(),
                ["error"] = null
            };
            // The entry is added before execution, so a throwing manipulation still leaves a
            // record that holds its error text.
            _autoStartDiagnostics.Add(diag);
            var success = false;

            try
            {
                success = await _manipulations.ExecuteFunctionAsync(command, pluginConfig);
                diag["success"] = success;

                if (gameStateV2?.Containers != null)
                {
                    int moved = 0;
                    var changed = (List<Dictionary<string, object>>)diag["containersChanged"];
                    foreach (var container in RequireGameState().Containers)
                    {
                        if (string.IsNullOrEmpty(container.ContainerId)) continue;
                        // Containers are matched by ContainerId. A container absent from the
                        // snapshot counts as 0 before, so a newly created pile holding 3 cards
                        // shows as 0 → 3.
                        int before = cardCountsBefore.TryGetValue(container.ContainerId, out var b) ? b : 0;
                        int after = container.Cards?.Count ?? 0;
                        if (after != before)
                        {
                            // Counts the absolute difference of every changed pile; dealing 52
                            // cards from a deck to a hand gives 52 + 52 = 104, which is stored as
                            // 52 below.
                            moved += Math.Abs(after - before);
                            changed.Add(new Dictionary<string, object>
                            {
                                ["containerId"] = container.ContainerId,
                                ["subType"] = container.ContainerSubType,
                                ["address"] = $"{container.Address.SiteIndex}/{container.Address.GroupIndex}/{container.Address.SequenceIndex}",
                                ["before"] = before,
                                ["after"] = after
                            });
                        }
                    }
                    diag["cardsMoved"] = moved / 2; // each transfer is one remove + one add
                }

                // success=true with nothing moved and no label changed points at a silent deal bug.
                if (success && gameStateV2?.Containers != null && !_labels.ChangedSince(labelsBefore))
                {
                    bool anyMoved = false;
                    foreach (var container in RequireGameState().Containers)
                    {
                        if (string.IsNullOrEmpty(container.ContainerId)) continue;
                        int before = cardCountsBefore.TryGetValue(container.ContainerId, out var b) ? b : 0;
                        if ((container.Cards?.Count ?? 0) != before) { anyMoved = true; break; }
                    }
                    // Only a reported success with unchanged labels and unchanged pile counts
                    // reaches this warning; a change in any label counts as a visible effect and
                    // suppresses it.
                    if (!anyMoved)
                    {
                        LogMessage(this, $"[AutoStart] {manipulation.GetType().Name}.{autoStartFunctionUID} reported success but moved NO cards.", LogLevelWarning);

                        // The explanation goes to the game log as a UI update, and the auto-start
                        // loop carries on with the next manipulation.
                        gameController_adapter.UpdateUIState(new UIUpdate
                        {
                            ComponentType = "GameLog",
                            Text = "⚠ Deal '" + autoStartFunctionUID + "' ran but moved no cards. Usual causes: " +
                                "(1) you recorded moves with _host.MoveCard() but never RELOCATED them — only " +
                                "_host.cardLocationManagerV2.RuleEngine_Internal_MoveCards(cards, src, dst) moves cards in state; MoveCard alone just records " +
                                "the turn for replay/UI. Call BOTH (relocate, then record). " +
                                "(2) reading a card attribute by the wrong key/shape — Card.OtherAttributes holds each " +
                                "keyword\'s VALUE INDEX at top level (e.g. {\"ingredient\":0}) and the label in _details[] (v/l), " +
                                "so comparing the index to a label matches nothing; inspect a card with GameGetContainerCards. " +
                                "(3) reading an empty container — find your stock/box by ComponentType==LandingPad (the " +
                                "DeckOfCards element shares the address but is empty after distribution)."
                        });
                    }
                }
                // Hands are sorted and auto-complete runs against the snapshots after every
                // manipulation, including one that reported failure.
                _manipulations.AutoSortAllHands();
                _manipulations.RunAutoCompleteAfterManipulation(cardCountsBefore);
                _manipulations.RunAutoCompleteAfterFaceChange(cardFacesBefore);

                // Only a successful manipulation is submitted as a turn and followed by a full
                // state sync to the host.
                if (success)
                {
                    _submitter.SubmitManipulation(command);

                    gameController_adapter.SyncGameState_v2(RequireGameState());
                }
            }
            catch (Exception ex)
            {
                // The exception type and message go into the diagnostics entry, and the loop
                // continues with the next manipulation.
                diag["error"] = $"{ex.GetType().Name}: {ex.Message}";
                LogMessage(this, $"[AutoStart] {manipulation.GetType().Name}.{autoStartFunctionUID} threw: {ex.Message}", LogLevelWarning);
            }
        }
    }

    /// <summary>
    /// Initial deal: moves every deck's cards onto its landing pad (or a freeform pad at the
    /// common site) and notifies the host.
    /// </summary>
    public void REng_GameState_Distribute()
    {
        // With a state updater present, the deal is its job, and this returns before any logging
        // or state access.
        if (_gameStateUpdater != null) return;

        LogMessage(this, $"REng_GameState_Distribute()");

        LogMessage(this, $"[V2] Checking StateV2 containers: {RequireGameState().Containers?.Count ?? 0} containers available", LogLevelDebug);
        // RequireGameState throws when there is no session at all, whereas an empty container list
        // only logs a warning and returns.
        if (RequireGameState().Containers == null || RequireGameState().Containers.Count == 0)
        {
            LogMessage(this, $"[V2] StateV2 containers not initialized - distribution cannot proceed", LogLevelWarning);
            return;
        }

        LogMessage(this, $"[V2] StateV2 containers verified: {RequireGameState().Containers.Count} containers ready for distribution");

        LogMessage(this, $"[DEBUG] Getting deck information from DORROVAN", LogLevelDebug);
        // Deck descriptions come from the host, but the cards to deal are taken from the matching
        // deck containers in state.
        var deck = gameController_adapter.GetDecksInformation();
        LogMessage(this, $"[DEBUG] Found {deck?.Count ?? 0} decks in DORROVAN", LogLevelDebug);

        if (deck == null || deck.Count == 0)
        {
            LogMessage(this, $"[DEBUG] Deck is null or empty - cannot distribute", LogLevelWarning);
            return;
        }

        // Add a summary log for quick analysis
        LogMessage(this, $"[DEBUG] Deck summary: " + string.Join(", ", deck.Select((d, i) => $"Deck{i}({d.DeckName},{d.Cards.Count}cards)")), LogLevelDebug);

        // Check if we have Landing Pad Group 0 containers
        LogMessage(this, $"[DEBUG] Checking if Landing Pad Group {0} exists in Container {0}", LogLevelDebug);
        // Asks the host for landing pads at site 0, group 0; the deal proceeds when there is at
        // least one, or when a freeform pad exists at the common site.
        var landingPadCount = gameController_adapter.GetNumLandingPads(0, 0);
        LogMessage(this, $"[DEBUG] DORROVAN query result: Landing Pad Group {0} has {landingPadCount} components", LogLevelDebug);

        // A freeform pad at the common site is a valid distribution home alongside group-0 pads.
        if (landingPadCount == 0 && !HasCommonFreePlacementContainer())
        {
            LogMessage(this, $"[DEBUG] No Landing Pad 1 and no freeform pad found - cannot distribute cards", LogLevelWarning);
            return;
        }

        int deckCount = deck.Count;
        LogMessage(this, $"[DEBUG] Will process {deckCount} deck(s)", LogLevelDebug);

        // Each deck is dealt on its own: a missing container, empty deck, missing destination or
        // failed move skips only that deck.
        for (int index = 0; index < deckCount; index++)
        {
            var deckInfo = deck[index];
            LogMessage(this, $"[DEBUG] Processing deck {index}: {deckInfo.DeckName} with {deckInfo.Cards.Count} cards (seq={deckInfo.SequenceIndex})", LogLevelDebug);
            
            LogMessage(this, $"[DEBUG] Looking for deck container: deckIndex={index}, deckInfo.DeckIndex={deckInfo.DeckIndex}, deckInfo.SequenceIndex={deckInfo.SequenceIndex}, deckInfo.DeckName='{deckInfo.DeckName}'", LogLevelDebug);
            
            LogMessage(this, $"[DEBUG] Available containers in StateV2:", LogLevelDebug);
            foreach (var container in RequireGameState().Containers)
            {
                LogMessage(this, $"[DEBUG]   Container: ID={container.ContainerId}, Type={container.ContainerType}, ComponentType={container.Address.ComponentType}, SiteIndex={container.Address.SiteIndex}, GroupIndex={container.Address.GroupIndex}, Seq={container.Address.SequenceIndex}, Cards={container.Cards.Count}", LogLevelDebug);
            }
            
            // Find the deck container: any DECK=5 or STOCK=6 component with matching DeckIndex
            var deckContainer = RequireGameState().Containers.FirstOrDefault(c => 
                (c.Address.ComponentType == 5 || c.Address.ComponentType == 6) && // DECK=5 or STOCK=6 (any deck/stock component)
                c.Address.SiteIndex == deckInfo.DeckIndex); 
                
            // The deck container is the first container with component type 5 or 6 whose site
            // index equals the deck's DeckIndex, not the loop index.
            if (deckContainer == null || deckContainer.ContainerId == null)
            {
                LogMessage(this, $"[DEBUG] Could not find deck container in StateV2 for deck {index} (DeckIndex={deckInfo.DeckIndex}) - skipping", LogLevelDebug);
                continue;
            }
            
            LogMessage(this, $"[DEBUG] Found deck container: ID={deckContainer.ContainerId}, ComponentType={deckContainer.Address.ComponentType}, SiteIndex={deckContainer.Address.SiteIndex}, Seq={deckContainer.Address.SequenceIndex}, Cards={deckContainer.Cards.Count}", LogLevelDebug);
            
            // This is the container's live card list, so the flag changes below edit the state
            // directly, and the same list becomes the move's cards.
            var deckStateV2 = deckContainer.Cards;
            if (deckStateV2 == null || deckStateV2.Count == 0)
            {
                LogMessage(this, $"[DEBUG] Deck {index} is null or empty in StateV2 - skipping (this is normal for scenes with fewer decks)", LogLevelDebug);
                continue;
            }
            
            LogMessage(this, $"[DEBUG] Deck {index} has {deckStateV2.Count} cards in gameState", LogLevelDebug);

            LogMessage(this, $"[DEBUG] Finding stock pile for deck {index} ({deckInfo.DeckName})", LogLevelDebug);
            int targetGroupIndex = FindStockPileForDeck(index, deckInfo);
            LogMessage(this, $"[DEBUG] FindStockPileForDeck returned targetGroupIndex = {targetGroupIndex}", LogLevelDebug);
            
            if (targetGroupIndex == -1)
            {
                LogMessage(this, $"[DEBUG] No suitable stock pile found for deck {index} ({deckInfo.DeckName})", LogLevelWarning);
                continue;
            }

            // Prefer the stock pile the resolver names; fall back to a freeform landing pad at the common site.
            var dest = ResolveDistributionDest(targetGroupIndex, deckInfo.DeckIndex, deckInfo.SequenceIndex, out bool usedFreeformFallback);
            // Both a missing destination and a destination without an id skip the deck with a
            // warning.
            if (dest == null || string.IsNullOrEmpty(dest.ContainerId))
            {
                LogMessage(this, $"[DEBUG] No StockPile (group {targetGroupIndex}, seq {deckInfo.SequenceIndex}) nor freeform pad at site=COMMON for deck {index} ({deckInfo.DeckName}) - skipping", LogLevelWarning);
                continue;
            }

            if (usedFreeformFallback)
            {
                LogMessage(this, $"[DISTRIBUTE] Deck {index} ({deckInfo.DeckName}) has no StockPile — falling back to freeform pad {dest.ContainerId} at (site={dest.Address.SiteIndex}, group={dest.Address.GroupIndex}, seq={dest.Address.SequenceIndex})", LogLevelWarning);
            }

            // Only checks that a container exists at site 0 with the destination's group and
            // sequence; a missing one is logged as an error and the deal still proceeds.
            EnsureComponentExists_CreateIfNeeded(0, dest.Address.GroupIndex, dest.Address.SequenceIndex);

            // Face-up is decided once per deck, and every card is then made movable with that
            // face.
            bool shouldCardsBeFaceUp = ShouldDeckBeFaceUp(deckInfo.DeckIndex, deckInfo);
            LogMessage(this, $"[DEBUG] Setting card properties: faceUp={shouldCardsBeFaceUp} for {deckStateV2.Count} cards", LogLevelDebug);

            for (int cardIdx = 0; cardIdx < deckStateV2.Count; cardIdx++)
            {
                var card = deckStateV2[cardIdx];
                card.IsFaceUp = shouldCardsBeFaceUp;
                card.IsMovable = true;
                deckStateV2[cardIdx] = card;
            }

            // Source: the deck container that holds the cards (any deck/stock component)
            var deckStateV2Container = RequireGameState().Containers.FirstOrDefault(c => 
                (c.Address.ComponentType == 5 || c.Address.ComponentType == 6) && // DECK=5 or STOCK=6 (any deck/stock component)
                c.Address.SiteIndex == deckInfo.DeckIndex);
                
            if (deckStateV2Container == null || deckStateV2Container.ContainerId == null)
            {
                LogMessage(this, $"[ERROR] Could not find deck container in StateV2 for DeckIndex {deckInfo.DeckIndex} - skipping", LogLevelError);
                continue;
            }
            
            // Both locations copy the full container address and use card index 0.
            var sourceLocation = new CardLocation
            {
                ComponentType = deckStateV2Container.Address.ComponentType,
                ContainerIndex = deckStateV2Container.Address.SiteIndex,
                GroupIndex = deckStateV2Container.Address.GroupIndex,
                SequenceIndex = deckStateV2Container.Address.SequenceIndex,
                CardIndex = 0
            };

            // Destination: the resolved destination container
            var destinationLocation = new CardLocation
            {
                ComponentType = dest.Address.ComponentType,
                ContainerIndex = dest.Address.SiteIndex,
                GroupIndex = dest.Address.GroupIndex,
                SequenceIndex = dest.Address.SequenceIndex,
                CardIndex = 0
            };

            // Move the cards in state first, then notify the host.
            LogMessage(this, $"[DEBUG] [V2] Moving {deckStateV2.Count} cards from {sourceLocation} to {destinationLocation}", LogLevelDebug);
            // State changes first; when the card location manager refuses, the host is never told
            // about the deck and the loop moves to the next one.
            if (RequireCardLocationManager().RuleEngine_Internal_MoveCards(deckStateV2, sourceLocation, destinationLocation))
            {
                LogMessage(this, $"[DEBUG] [V2] Successfully moved {deckStateV2.Count} cards from deck to target container");
            }
            else
            {
                LogMessage(this, $"[ERROR] [V2] Failed to move {deckStateV2.Count} cards from deck to target container - skipping deck", LogLevelError);
                continue;
            }

            LogMessage(this, $"[DEBUG] Creating distribution move for {deckStateV2.Count} cards", LogLevelDebug);
            var distributionMove = new Move();
            distributionMove.Cards = deckStateV2;
            distributionMove.Source = sourceLocation;                   // Direct from deck container
            distributionMove.Destination = destinationLocation;         // Direct to pad

            LogMessage(this, $"[DEBUG] [V2] Creating move with 4-number addressing: Source={distributionMove.Source} -> Dest={distributionMove.Destination}", LogLevelDebug);

            distributionMove.MoveType = MoveTypes.DistributeCards;
            LogMessage(this, $"[DEBUG] Move type set to: {distributionMove.MoveType}", LogLevelDebug);

            LogMessage(this, $"[DEBUG] [V2] Notifying CommonGameController of card movement", LogLevelDebug);
            // The host is told with a DistributeCards move after state has changed; a rejection is
            // only logged and the state change stands.
            bool moveResult = gameController_adapter.MoveCard(distributionMove);
            LogMessage(this, $"[DEBUG] CommonGameController.MoveCard returned: {moveResult}", LogLevelDebug);
            if (moveResult)
            {
                LogMessage(this, $"[DEBUG] [V2] CommonGameController accepted the move - deck cleared");
            }
            else
            {
                LogMessage(this, $"[DEBUG] [V2] WARNING: CommonGameController rejected the move", LogLevelWarning);
            }

            LogMessage(this, $"[DEBUG] Placed all {deckStateV2.Count} cards on Landing Pad {targetGroupIndex} for workshop testing", LogLevelDebug);

            LogMessage(this, $"[DEBUG] Calling UpdateAllCardStates()", LogLevelDebug);
            // Card states, the host sync and the CardsDealt trigger run once per dealt deck, so a
            // scene with two decks fires CardsDealt twice.
            UpdateAllCardStates();

            LogMessage(this, $"[DEBUG] [V2] Calling SyncGameState_v2 with {RequireGameState().Containers.Count} containers", LogLevelDebug);
            gameController_adapter.SyncGameState_v2(RequireGameState());
            LogMessage(this, $"[DEBUG] [V2] SyncGameState_v2 completed", LogLevelDebug);

            LogMessage(this, $"StateV2 dump at end of Distribute: {RequireGameState().ToString()}");

            RequireFsm().FireTrigger_CardsDealt();
        }
    }

    /// <summary>True when the scene has a pad that takes free placement at the common site.</summary>
    private bool HasCommonFreePlacementContainer() =>
        DistributionTargetResolver.HasCommonFreePlacement(RequireGameState().Containers, 0);

    /// <summary>
    /// The distribution destination: the stock pile container the resolver names, else
    /// a freeform landing pad at the common site.
    /// </summary>
    private ContainerDto ResolveDistributionDest(int targetGroupIndex, int deckIndex, int deckSequenceIndex, out bool usedFreeformFallback) =>
        DistributionTargetResolver.ResolveForDeck(
            RequireGameState().Containers, 0, targetGroupIndex, deckIndex, deckSequenceIndex, out usedFreeformFallback);

    /// <summary>
    /// Containers are pre-established from the host components at game start; this only
    /// verifies that the container exists.
    /// </summary>
    private void EnsureComponentExists_CreateIfNeeded(int containerIndex, int groupIndex, int sequenceIndex)
    {
        // Matches on site, group and sequence only, ignoring component type.
        var existingContainer = RequireGameState().Containers.FirstOrDefault(c => 
            c.Address.SiteIndex == containerIndex && 
            c.Address.GroupIndex == groupIndex && 
            c.Address.SequenceIndex == sequenceIndex);
            
        if (existingContainer == null || string.IsNullOrEmpty(existingContainer.ContainerId))
        {
            LogMessage(this, $"[V2] ERROR: Container not found at address ({containerIndex},{groupIndex},{sequenceIndex}) - containers should be pre-established from DORROVAN components", LogLevelError);
        }
    }

    /// <summary>
    /// All landing pads for distribution sit in group 0.
    /// </summary>
    private int FindStockPileForDeck(int deckIndex, DeckInfo deckInfo)
    {
        LogMessage(this, $"Deck {deckIndex} ({deckInfo.DeckName}, seq={deckInfo.SequenceIndex}) -> Landing Pad Group {0}");
        return 0;
    }

    private bool ShouldDeckBeFaceUp(int deckIndex, DeckInfo deckInfo)
    {
        // Deck 0 is always dealt face down, whatever its cards are.
        if (deckIndex == 0) // Default deck
        {
            LogMessage(this, $"Deck {deckIndex} ({deckInfo.DeckName}) -> face down (standard deck behavior)");
            return false;
        }

        // Additional decks holding visual-aid cards are dealt face up.
        if (deckIndex >= 1)
        {
            // One card whose resolved suit is 100 is enough to deal the whole additional deck face
            // up.
            if (deckInfo.Cards.Any(card => CardAttributeResolver.ResolveCard(card.OtherAttributes).Suit == 100))
            {
                LogMessage(this, $"Deck {deckIndex} ({deckInfo.DeckName}) -> face up (visual aids deck)");
                return true;
            }
            else
            {
                LogMessage(this, $"Deck {deckIndex} ({deckInfo.DeckName}) -> face down (default for additional decks)");
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the native V2 state after recomputing card movability.
    /// </summary>
    public StateV2 REng_GetState()
    {
        LogMessage(this, "[V2] WorkshopRuleEngine.REng_GetState: Returning native V2 state", LogLevelDebug);
        // Movability is recomputed in place before the state is returned; with no session this
        // returns null, because the recompute tolerates a missing state.
        RecomputeCardMovability();
        return gameStateV2;
    }

    /// <summary>
    /// Re-derives each card's movable flag from the CardMovability plugins enabled on its
    /// container and marks those containers as movability-enforced.
    /// </summary>
    private void RecomputeCardMovability()
    {
        // Without CardMovability plugins, card flags are left exactly as they were set elsewhere.
        if (_plugins.CardMovability == null || _plugins.CardMovability.Count == 0) return;
        var state = gameStateV2;
        if (state?.Containers == null) return;
        foreach (var container in state.Containers)
        {
            // Containers that name no CardMovability plugin keep their current flags.
            int? boost = MovableFromIndexFor(container);
            if (boost == null) continue;

            (container.Props ??= new Dictionary<string, string>())["MovableEnforced"] = "1";
            // Cards at or above the index are movable and the rest are locked; a 7-card pile with
            // index 4 locks cards 0–3 and frees 4–6.
            if (container.Cards != null)
                for (int i = 0; i < container.Cards.Count; i++)
                    container.Cards[i].IsMovable = i >= boost.Value;
        }
    }

    /// <summary>
    /// Runs the container's enabled plugins through the CardMovability rules and folds
    /// the answers with max (clamped to the card count). null = no such plugin on this container.
    /// </summary>
    private int? MovableFromIndexFor(ContainerDto container)
    {
        if (_plugins.CardMovability == null || _plugins.CardMovability.Count == 0)
            return null;
        int? result = null;
        // Pairs each constraint instance named by the container with every CardMovability factory
        // whose normalized key matches, using the container's own config.
        foreach (var (pluginName, config) in WorkshopRuleEngine.StaticHelpers.ConstraintInstancesFor(container))
        {
            foreach (var factory in _plugins.CardMovability)
            {
                if (PluginKey.ToKey(factory.Name) != PluginKey.ToKey(pluginName)) continue;
                int boost = factory.CreateInstance(config).MovableFromIndex(container);
                int count = container.Cards?.Count ?? 0;
                // Answers are clamped to 0..count: on a 5-card pile, 9 becomes 5 (nothing movable)
                // and -2 becomes 0. Several answers fold by max, so 2 and 4 give 4.
                if (boost < 0) boost = 0;
                if (boost > count) boost = count;
                result = result == null ? boost : Math.Max(result.Value, boost);
            }
        }
        return result;
    }

    /// <summary>
    /// Gets valid drop targets for dragged cards based on the current state and plugin constraints.
    /// </summary>
    /// <param name="cards">Cards being dragged</param>
    /// <param name="source">Source location</param>
    /// <returns>Valid destination addresses</returns>
    public DragResultV2 REng_Input_Drag(List<Card> cards, CardLocation source)
    {
        LogMessage(this, $"[V2] REng_Input_Drag: Dragging {cards.Count} cards from {source}", LogLevelDebug);

        var validTargets = new List<ContainerAddress>();
        var updatesToDo = new Dictionary<string, string>();

        // Without a session, no target is valid and the returned update map is empty.
        if (gameStateV2 == null)
        {
            return new DragResultV2(validTargets, updatesToDo);
        }
        // Dragged cards are swapped for the state's own instances, so plugins judge the flags and
        // attributes the engine holds.
        cards = ResolveDraggedCardsFromState(cards);

        if (_plugins.ContainerConstraints != null)
        {
            // Collect the constraint plugins named by any container (plus one preview cell per grid runtime).
            var singletonIds = new HashSet<string>();
            var singletonConfigs = new Dictionary<string, PluginConfig>();
            if (gameStateV2?.Containers != null)
            {
                // Singleton discovery looks at every state container plus one preview cell per
                // grid: the first in-shape cell in row-major order, after which both loops stop.
                var gridCandidates = new List<ContainerDto>(RequireGameState().Containers);
                foreach (var runtime in RequireGameState().GridRuntimes ?? new List<GridRuntime>())
                {
                    var d = runtime.Descriptor;
                    bool added = false;
                    for (int row = 0; row < d.Rows && !added; row++)
                    for (int col = 0; col < d.Cols && !added; col++)
                    {
                        if (d.Contains(col, row))
                        {
                            gridCandidates.Add(d.PreviewCell(col, row));
                            added = true;
                        }
                    }
                }
                foreach (var c in gridCandidates)
                {
                    if (c.Props == null) continue;
                    foreach (var (pluginName, config) in WorkshopRuleEngine.StaticHelpers.ConstraintInstancesFor(c))
                    {
                        var key = PluginKey.ToKey(pluginName);
                        singletonIds.Add(key);
                        // When several containers name the same plugin, the first config seen for
                        // that key is the one used.
                        if (!singletonConfigs.ContainsKey(key))
                            singletonConfigs[key] = config;
                    }
                }
            }

            // A singleton constraint may answer all valid destinations at once.
            if (singletonIds.Count > 0)
            {
                // Every factory is instantiated to read IsSingleton; factories not named by any
                // container get the empty config.
                foreach (var factory in _plugins.ContainerConstraints)
                {
                    var factoryKey = PluginKey.ToKey(factory.Name);
                    var factoryConfig = singletonConfigs.TryGetValue(factoryKey, out var cfg) ? cfg : PluginConfig.Empty;
                    var instance = factory.CreateInstance(factoryConfig);

                    // The first singleton named by a container decides. A non-null answer is
                    // returned directly, while a null answer breaks out, so no later singleton is
                    // asked and the per-container check below runs.
                    if (instance.IsSingleton && singletonIds.Contains(factoryKey))
                    {
                        var movedPairs = new List<(CardLocation OriginLocation, Card Card)>();
                        foreach (var card in cards)
                        {
                            movedPairs.Add((source, card));
                        }
                        // Every dragged card is paired with the one drag source as its origin.
                        int playerMoveCount = _ledger.PlayerMoveCount();
                        var previewContext = _boardContexts.Create(movedPairs, playerMoveCount);

                        var singletonTargets = instance.GetAllValidDestinations(previewContext);
                        if (singletonTargets != null)
                        {
                            LogMessage(this, $"[V2] REng_Input_Drag: Singleton '{factory.Name}' returned {singletonTargets.Count} valid targets");
                            return new DragResultV2(singletonTargets, updatesToDo);
                        }
                        break; // Fall through for manual check
                    }
                }
            }
        }

        // Candidate containers: all state containers plus preview cells of grids that are not pre-instantiated.
        var candidateContainers = new List<ContainerDto>(RequireGameState().Containers);
        // The keys hold site, group and sequence without component type, matching the key built
        // for grid cells below.
        var existingIds = candidateContainers
            .Select(c => (c.Address.SiteIndex, c.Address.GroupIndex, c.Address.SequenceIndex))
            .ToHashSet();
        foreach (var runtime in RequireGameState().GridRuntimes ?? new List<GridRuntime>())
        {
            var descriptor = runtime.Descriptor;
            // Grids that pre-instantiate all cells, and grids with a negative dimension, add no
            // preview cells.
            if (descriptor.PreInstantiateAll || descriptor.Rows < 0 || descriptor.Cols < 0) continue;
            for (int row = 0; row < descriptor.Rows; row++)
            {
                for (int col = 0; col < descriptor.Cols; col++)
                {
                    if (!descriptor.Contains(col, row)) continue;
                    // The key uses the packed sequence index, so a cell already materialized in
                    // state is not added a second time as a preview.
                    var key = (descriptor.SiteIndex, descriptor.CellGroupIndex,
                        GridCellAddressing.Pack(col, row, descriptor.GridIndex));
                    if (existingIds.Contains(key)) continue;
                    candidateContainers.Add(descriptor.PreviewCell(col, row));
                }
            }
        }

        // Preview context with the moved cards information.
        int playerMoveCountForCheck = _ledger.PlayerMoveCount();
        // One preview context is built for all candidates, and only when constraint plugins exist.
        BoardContextForMove previewContextFull = null;
        if (_plugins.ContainerConstraints != null && _plugins.ContainerConstraints.Count > 0)
        {
            var movedPairs = new List<(CardLocation OriginLocation, Card Card)>();
            foreach (var card in cards)
            {
                movedPairs.Add((source, card));
            }
            previewContextFull = _boardContexts.Create(movedPairs, playerMoveCountForCheck);
        }

        foreach (var container in candidateContainers)
        {
            // Only landing pads are drop targets.
            if (container.ContainerType != "LandingPad")
                continue;
            
            // Don't allow dropping on the same container
            if (container.Address.SiteIndex == source.ContainerIndex &&
                container.Address.GroupIndex == source.GroupIndex &&
                container.Address.SequenceIndex == source.SequenceIndex)
            {
                // The source is excluded by site, group and sequence alone, even when its
                // component type differs.
                continue;
            }

            // With no constraint plugins, every landing pad except the source is a valid target.
            if (_plugins.ContainerConstraints != null && _plugins.ContainerConstraints.Count > 0)
            {
                string validationError;
                // Validation receives the candidate list, previews included, so plugins can see
                // cells that state does not yet hold.
                if (WorkshopRuleEngine.StaticHelpers.IsMoveValid(cards, source, container.Address, candidateContainers, _plugins.ContainerConstraints, out validationError, RequireGameState().MovesSinceStart, systemUtils, previewContextFull))
                {
                    validTargets.Add(container.Address);
                }
            }
            else
            {
                // No plugins means all moves are valid
                validTargets.Add(container.Address);
            }
        }

        LogMessage(this, $"[V2] REng_Input_Drag: {validTargets.Count} valid targets");
        return new DragResultV2(validTargets, updatesToDo);
    }

    /// <summary>
    /// Replaces dragged cards by the engine's own card instances (matched by guid) where known.
    /// </summary>
    /// <param name="cards">Cards as reported by the caller</param>
    /// <returns>The cards as held in state</returns>
    private List<Card> ResolveDraggedCardsFromState(List<Card> cards)
    {
        // A null input becomes an empty list; without state, the caller's cards are returned
        // unchanged.
        if (cards == null || gameStateV2?.Containers == null) return cards ?? new List<Card>();
        // The first state card found for a guid wins; cards without a guid are not indexed.
        var byGuid = new Dictionary<string, Card>();
        foreach (var container in gameStateV2.Containers)
        {
            if (container.Cards == null) continue;
            foreach (var stateCard in container.Cards)
                if (stateCard != null && !string.IsNullOrEmpty(stateCard.CardGuid) && !byGuid.ContainsKey(stateCard.CardGuid))
                    byGuid[stateCard.CardGuid] = stateCard;
        }

        var fromState = new List<Card>(cards.Count);
        foreach (var caller in cards)
        {
            if (caller == null) continue;
            // Null entries are dropped, and a card whose guid is unknown to state is kept as the
            // caller sent it.
            fromState.Add(caller.CardGuid != null && byGuid.TryGetValue(caller.CardGuid, out var stateCard) ? stateCard : caller);
        }
        return fromState;
    }

    /// <summary>
    /// Establishes the V2 containers from the host components.
    /// </summary>
    private void EstablishStateV2FromDorrovanComponents()
    {
        // Containers are created from the current host component list through the card location
        // manager; without a manager, only an error is logged.
        if (cardLocationManagerV2 != null)
        {
            RequireCardLocationManager().InitializeContainersFromDorrovanComponents(dorrovanComponents);
            LogMessage(this, $"[V2] StateV2 established with {RequireGameState().Containers.Count} addressable containers via CardLocationManagerV2");
        }
        else
        {
            LogMessage(this, "[V2] ERROR: CardLocationManagerV2 not initialized", LogLevelError);
        }
    }

    /// <summary>
    /// Adds a component to the live state as a new container and syncs the host.
    /// </summary>
    public bool REng_Structural_AddComponent(DorrovanComponentInfo component)
    {
        if (component == null)
        {
            LogMessage(this, "[V2] REng_Structural_AddComponent: null component", LogLevelWarning);
            return false;
        }
        if (cardLocationManagerV2 == null)
        {
            LogMessage(this, "[V2] REng_Structural_AddComponent: CardLocationManagerV2 not initialized", LogLevelError);
            return false;
        }
        // The component is appended before the add is tried, so a component the manager refuses
        // stays in the list.
        if (dorrovanComponents == null) dorrovanComponents = new List<DorrovanComponentInfo>();
        dorrovanComponents.Add(component);
        // The host is synced only when a container was added; the structural variant never submits
        // a turn.
        bool added = RequireCardLocationManager().AddContainerFromDorrovanComponent(component);
        if (added)
        {
            gameController_adapter.SyncGameState_v2(RequireGameState());
            LogMessage(this, $"[V2] REng_Structural_AddComponent: '{component.ComponentId}' added live; synced.");
        }
        return added;
    }

    /// <summary>
    /// Adds a component live and submits it as an AddComponentMove.
    /// </summary>
    public async Task<bool> REng_Core_AddComponent(DorrovanComponentInfo component)
    {
        // A turn is submitted only when the local add succeeded. The ITurnApplyOps path below uses
        // the structural variant, so applied remote turns are not submitted again.
        bool applied = REng_Structural_AddComponent(component);
        if (applied)
        {
            await _submitter.SubmitMoveAsync(new AddComponentMove { Component = component });
        }
        return applied;
    }

    /// <summary>
    /// Installs the EnabledPlugins list on one zone and syncs the host (no board reset).
    /// </summary>
    public bool REng_Structural_SetZonePlugins(ContainerAddress address, List<string> pluginNames)
    {
        if (cardLocationManagerV2 == null)
        {
            LogMessage(this, "[V2] REng_Structural_SetZonePlugins: CardLocationManagerV2 not initialized", LogLevelError);
            return false;
        }
        // Props is created when absent. The names are stored as a JSON array, for example
        // ["A","B"], and a null list is stored as [].
        var container = RequireCardLocationManager().FindContainerByAddress(address);
        if (container == null)
        {
            LogMessage(this, $"[V2] REng_Structural_SetZonePlugins: zone {address} not found", LogLevelWarning);
            return false;
        }

        (container.Props ??= new Dictionary<string, string>())["EnabledPlugins"] =
            Newtonsoft.Json.JsonConvert.SerializeObject(pluginNames ?? new List<string>());
        gameController_adapter.SyncGameState_v2(RequireGameState());
        LogMessage(this, $"[V2] REng_Structural_SetZonePlugins: {address} = [{string.Join(", ", pluginNames ?? new List<string>())}] (live, no reset)");
        return true;
    }

    /// <summary>
    /// Sets a zone's plugins live and submits it as a SetZonePluginsMove.
    /// </summary>
    public async Task<bool> REng_Core_SetZonePlugins(ContainerAddress address, List<string> pluginNames)
    {
        // The SetZonePluginsMove stores an empty list when the names are null, matching what was
        // written into Props.
        bool applied = REng_Structural_SetZonePlugins(address, pluginNames);
        if (applied)
        {
            await _submitter.SubmitMoveAsync(new SetZonePluginsMove
            {
                Address = address,
                PluginNames = pluginNames ?? new List<string>()
            });
        }
        return applied;
    }

    public bool ExecuteMove(Move move)
    {
        // An empty card list counts as success with no state change, so REng_Core_DoMove still
        // records and submits it.
        if (move.Cards.Count == 0)
        {
            return true;
        }

        // For moves with actions, stamps are taken from the live source cards matched by guid, one
        // entry per moved card in order; a card missing from the source contributes null.
        if (move.Actions != null)
        {
            var stampSource = CardLocationHelper.CoreFindContainerByLocation(RequireGameState().Containers, move.Source);
            var sourceStamps = new List<string?>(move.Cards.Count);
            foreach (var card in move.Cards)
            {
                var live = stampSource?.Cards?.FirstOrDefault(c => c != null && c.CardGuid == card.CardGuid);
                if (live == null)
                    LogMessage(this, $"[CardActions] '{card?.CardGuid}' not found in source {move.Source} — " +
                        "deriving stamps from the payload blob instead of state", LogLevelWarning);
                sourceStamps.Add(live?.OtherAttributes);
            }
            // Stamps are applied to the move before the cards are relocated, while the source
            // still holds them.
            CardActionStamps.Apply(move, sourceStamps);
        }
        return RequireCardLocationManager().RuleEngine_Internal_MoveCards(move.Cards, move.Source, move.Destination);
    }

    public void UpdateAllCardStates()
    {
        RequireCardLocationManager().UpdateAllCardStates();
    }

    /// <summary>
    /// Why the last rejected move was refused, as the validator said it. null when the last
    /// rejection had no specific reason.
    /// </summary>
    public string LastMoveRejectReason => LastRejectReason;

    /// <summary>Validates the move and returns the rejection reason, or null when it is valid.</summary>
    public string ExplainMoveRejection(Move move)
    {
        // The reason can be null even for a rejected move, because the grid-shape and
        // unresolvable-target checks return false without setting one.
        if (ValidateMove(move)) return null;
        return LastRejectReason;
    }

    private bool ValidateMoveWithComponentRules(Move move)
    {
        LogMessage(this, $"[VALIDATION] ValidateMoveWithComponentRules: Starting validation for {move.Cards?.Count ?? 0} cards", LogLevelDebug);

        // Cleared first, so a reason left over from an earlier move cannot be reported for this
        // one.
        LastRejectReason = null;

        // Source-pickup rule: cards below the source pile's movable-from index cannot be lifted.
        if (_plugins.CardMovability != null && _plugins.CardMovability.Count > 0 && move.Cards != null)
        {
            // Cards below the source pile's movable-from index cannot be lifted: with index 3, a
            // card at position 1 is refused with "felt_lift_locked", while cards not found in the
            // pile pass.
            var sourcePile = CardLocationHelper.CoreFindContainerByLocation(RequireGameState().Containers, move.Source);
            int? boost = sourcePile != null ? MovableFromIndexFor(sourcePile) : null;
            if (sourcePile?.Cards != null && boost.HasValue)
            {
                foreach (var moved in move.Cards)
                {
                    int idx = sourcePile.Cards.FindIndex(c => c != null && c.CardGuid == moved.CardGuid);
                    if (idx >= 0 && idx < boost.Value)
                    {
                        LogMessage(this, $"[VALIDATION] Source pickup rule: card {moved.CardGuid} at index {idx} is below movableFrom {boost.Value} — move rejected");
                        LastRejectReason = "felt_lift_locked";
                        return false;
                    }
                }
            }
        }

        var destinationContainer = CardLocationHelper.CoreFindContainerByLocation(RequireGameState().Containers, move.Destination);
        var targetContainers = RequireGameState().Containers;
        // The destination address is rebuilt from the move, so the grid lookups work even when no
        // container exists there yet.
        var destAddress = new ContainerAddress(move.Destination.ComponentType, move.Destination.ContainerIndex, move.Destination.GroupIndex, move.Destination.SequenceIndex);
        // Cells outside a sparse grid's shape do not accept cards.
        var owningRuntime = lanrovel.plugins.models.SparseGridHost.RuntimeAt(RequireGameState(), destAddress);
        // The packed sequence index holds the column in bits 15–24 and the row in bits 5–14; for
        // example, 98528 gives column 3 and row 7, and a cell outside the grid's shape is refused.
        if (owningRuntime != null
            && !owningRuntime.Descriptor.Contains(
                destAddress.SequenceIndex >> 15 & 1023,
                destAddress.SequenceIndex >> 5 & 1023))
            return false;
        // An unmaterialized grid cell is checked through its preview, which is also appended to a
        // copy of the container list so plugins can see it.
        if (destinationContainer == null)
        {
            // Not yet materialized: use the grid's preview cell.
            destinationContainer = lanrovel.plugins.models.SparseGridHost.PreviewAt(RequireGameState(), destAddress);
            if (destinationContainer == null) return false; // unresolvable target: fail-closed
            targetContainers = new List<ContainerDto>(targetContainers) { destinationContainer };
        }

        // Face lock: a locked destination refuses cards whose face would change against its mode.
        if (move.Cards != null && destinationContainer.Props != null
            && destinationContainer.Props.TryGetValue("FaceLock", out var faceFlag) && faceFlag == "1")
        {
            // With no FaceMode set, no face change is allowed; "up" allows a deposit that lands
            // face up and "down" one that lands face down.
            destinationContainer.Props.TryGetValue("FaceMode", out var faceMode);
            var lifted = CardLocationHelper.CoreFindContainerByLocation(RequireGameState().Containers, move.Source);
            foreach (var moved in move.Cards)
            {
                var card = lifted?.Cards?.FirstOrDefault(c => c != null && c.CardGuid == moved.CardGuid);
                // FaceUpOverride, when set, decides the face the card lands with; otherwise the
                // moved card's own face is used.
                bool deposited = move.FaceUpOverride ?? moved.IsFaceUp;
                bool change = faceMode == "up" ? deposited : faceMode == "down" ? !deposited : false;
                // With the live card found, the move is refused only when its face would change
                // against the mode; without it, the landing face must match the mode, so with no
                // mode any missing card is refused.
                if (card == null ? !change : deposited != card.IsFaceUp && !change)
                {
                    LogMessage(this, $"[VALIDATION] Face lock: {moved.CardGuid} would turn {(deposited ? "up" : "down")} in {destinationContainer.ContainerId} (mode {faceMode ?? "keep"}) — move rejected");
                    LastRejectReason = "felt_rr_face_locked";
                    return false;
                }
            }
        }

        LogMessage(this, $"[VALIDATION] Destination container: {destinationContainer.ContainerId}, has {destinationContainer.Cards?.Count ?? 0} cards", LogLevelDebug);
        LogMessage(this, $"[VALIDATION] Enabled plugins count: {_plugins.ContainerConstraints?.Count ?? 0}", LogLevelDebug);

        // Only diagnostics: the available plugins and the destination's EnabledPlugins are logged
        // and do not affect the result.
        if (_plugins.ContainerConstraints != null)
        {
            foreach (var plugin in _plugins.ContainerConstraints)
            {
                LogMessage(this, $"[VALIDATION] Available plugin: {plugin.Name}", LogLevelDebug);
            }
        }

        if (destinationContainer.Props != null && destinationContainer.Props.TryGetValue("EnabledPlugins", out var enabledPlugins))
        {
            LogMessage(this, $"[VALIDATION] Destination EnabledPlugins: {enabledPlugins}", LogLevelDebug);
        }
        else
        {
            LogMessage(this, $"[VALIDATION] Destination has NO EnabledPlugins property!", LogLevelDebug);
        }

        // The preview context exists only when there are constraint plugins and cards to move;
        // otherwise the validator receives null.
        BoardContextForMove previewContext = null;
        if (_plugins.ContainerConstraints != null && _plugins.ContainerConstraints.Count > 0 && move.Cards != null)
        {
            var movedPairs = new List<(CardLocation OriginLocation, Card Card)>();
            foreach (var card in move.Cards)
            {
                movedPairs.Add((move.Source, card));
            }
            previewContext = _boardContexts.Create(movedPairs, _ledger.PlayerMoveCount());
        }

        string validationError;
        // The address comes from the destination container, which is the preview cell when the
        // target is not yet materialized.
        bool result = WorkshopRuleEngine.StaticHelpers.IsMoveValid(
            move.Cards,
            move.Source,
            destinationContainer.Address,
            targetContainers,
            _plugins.ContainerConstraints,
            out validationError,
            RequireGameState().MovesSinceStart,
            systemUtils,
            previewContext);
        // Only a refusal by the plugins sets a reason here; the earlier checks set their own codes
        // or leave it null.
        if (!result)
        {
            LastRejectReason = validationError;
        }

        LogMessage(this, $"[VALIDATION] ValidateMoveWithComponentRules result: {result}", LogLevelDebug);
        return result;
    }

    /// <summary>
    /// Basic move validity; the rules live in the container constraint plugins.
    /// </summary>
    private bool IsValidMove(List<Card> cards, CardLocation source, CardLocation dest)
    {
        return true; 
    }

    /// <summary>
    /// Describes the game's progress through the first legal-moves plugin, when it also
    /// implements IGameProgress. null otherwise or on failure.
    /// </summary>
    public string DescribeAutoplayProgress()
    {
        // Returns null without state, without a legal-moves plugin, when the first plugin lacks
        // IGameProgress, or when it throws.
        if (gameStateV2?.Containers == null) return null;
        if (_plugins.PlayfieldLegalMoves == null || _plugins.PlayfieldLegalMoves.Count == 0)
            return null;
        try
        {
            var creator = _plugins.PlayfieldLegalMoves[0].CreateInstance(PluginConfig.Empty);
            if (creator is not IGameProgress gameProgress)
                return null;
            // The progress context is built for seat 0 with a player-move count of 0, not for this
            // player's seat.
            var context = _boardContexts.Create(null, 0, seat: 0);
            return gameProgress.DescribeProgress(context);
        }
        catch { return null; }
    }

    /// <summary>
    /// Asks the autoplay rules for this seat's next action: the generic legal-moves rule through
    /// the seat's strategy first, then the per-game advisors; without either, the turn-status fallback.
    /// </summary>
    public AutoplayAction RequestAutoplayAction(int playerSite)
    {
        if (gameStateV2?.Containers == null) return null;
        bool hasGenericRules = _plugins.PlayfieldLegalMoves != null && _plugins.PlayfieldLegalMoves.Count > 0;
        bool hasDomainRules = _plugins.PlayfieldAutoplayAdvisors != null && _plugins.PlayfieldAutoplayAdvisors.Count > 0;
        // The turn-status fallback is used only when neither generic legal moves nor advisors are
        // registered.
        if (!hasGenericRules && !hasDomainRules) return TurnStatusAutoplayAction(playerSite);

        int playerMoveCount = _ledger.PlayerMoveCount();
        // The context is passed through SeatView.Redact for this seat before any rule receives it.
        var context = _boardContexts.Create(null, playerMoveCount, seat: playerSite);
        lanrovel.plugins.models.SeatView.Redact(context, playerSite);

        if (hasGenericRules)
        {
            var creator = _plugins.PlayfieldLegalMoves[0];
            try
            {
                var gameLegalMoves = creator.CreateInstance(PluginConfig.Empty);
                // The strategy name comes from label group 14 at the seat's container index; a
                // missing label gives the empty name.
                var strategy = lanrovel.lib.RuleEngine.Autoplay.StrategyRegistry.Get(ReadSeatStrategy(playerSite));
                int turnCount = _ledger.Count;
                // The random source is derived from the seed, the number of ledger turns and the
                // seat, so it changes with every recorded turn while staying reproducible for the
                // same inputs.
                var rng = lanrovel.lib.RuleEngine.Autoplay.GenericAdvisor.DeterministicRng(
                    RequireGameState().Seed, turnCount, playerSite);
                var choice = lanrovel.lib.RuleEngine.Autoplay.GenericAdvisor.Choose(
                    gameLegalMoves, strategy, context, playerSite, rng,
                    lanrovel.plugins.models.MoveBudget.Unlimited);
                if (choice != null)
                    LogMessage(this, $"[Autoplay] Generic '{creator.Name}' strategy={strategy.Name} returned {choice.Kind} (tag={choice.DebugTag ?? "none"}) for player={playerSite}");
                // The generic answer is returned even when it is null, so advisors are asked only
                // when the generic path throws.
                return choice;
            }
            catch (Exception ex)
            {
                LogMessage(this, "[Autoplay] Generic path '" + creator.Name + "' threw: " + ex.Message, LogLevelWarning);
            }
        }

        if (hasDomainRules)
        {
            // Advisors are asked in roster order; the first non-null action wins and a throwing
            // advisor is skipped.
            foreach (var factory in _plugins.PlayfieldAutoplayAdvisors)
            {
                try
                {
                    var action = factory.CreateInstance(PluginConfig.Empty).SuggestAction(context, playerSite);
                    if (action != null)
                    {
                        LogMessage(this, $"[Autoplay] Advisor '{factory.Name}' returned {action.Kind} (tag={action.DebugTag ?? "none"}) for player={playerSite}");
                        return action;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(this, "[Autoplay] Advisor '" + factory.Name + "' threw: " + ex.Message, LogLevelWarning);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Fallback when no autoplay rule answers: when a plugin publishes a turn status for this seat,
    /// derive the legal moves from drag targets and move validation and let the seat's strategy pick.
    /// </summary>
    private AutoplayAction TurnStatusAutoplayAction(int playerSite)
    {
        // Stay silent while any plugin declares an active continuation.
        var publicStates = _manipulations.GetPluginPublicStates();
        // Any active continuation in the plugins' public states suppresses the fallback entirely.
        if (lanrovel.plugins.ruleengine.GameContinuations.Read(publicStates).Count > 0) return null;
        // A missing status, or a status for another seat, gives no action.
        var status = lanrovel.lib.RuleEngine.Autoplay.TurnStatusFallback.Read(publicStates);
        if (status == null || status.Seat != playerSite) return null;
        // Legal moves come from this engine's drag targets and validation; ValidateMove also
        // overwrites LastRejectReason as a side effect.
        var legalMoves = lanrovel.lib.RuleEngine.Autoplay.TurnStatusFallback.LegalMoves(
            RequireGameState(),
            playerSite,
            status,
            REng_Input_Drag,
            ValidateMove);
        if (legalMoves.Moves.Count == 0) return null;

        var context = _boardContexts.Create(null, _ledger.PlayerMoveCount(), seat: playerSite);
        lanrovel.plugins.models.SeatView.Redact(context, playerSite);
        var strategy = lanrovel.lib.RuleEngine.Autoplay.StrategyRegistry.Get(ReadSeatStrategy(playerSite));
        // Picks with the same seed, turn-count and seat random source as the generic path; a null
        // pick gives a null action.
        var choice = strategy.Pick(
            legalMoves,
            context,
            playerSite,
            lanrovel.lib.RuleEngine.Autoplay.GenericAdvisor.DeterministicRng(
                RequireGameState().Seed, _ledger.Count, playerSite),
            lanrovel.plugins.models.MoveBudget.Unlimited)?.Action;
        if (choice != null)
            LogMessage(this, $"[Autoplay] Turn-status fallback ({status.Plugin}) strategy={strategy.Name} returned {choice.Kind} (tag={choice.DebugTag ?? "none"}) of {legalMoves.Moves.Count} for player={playerSite}");
        return choice;
    }

    /// <summary>
    /// The autoplay strategy configured for the seat (empty = default).
    /// </summary>
    private string ReadSeatStrategy(int playerSite)
        => _labels.Get(AutoplayStrategyLabelGroup, 0, playerSite) ?? "";

    /// <summary>
    /// The unpruned candidate set: every candidate action from the generic legal-moves rule or,
    /// failing that, from all autoplay advisors.
    /// </summary>
    public IReadOnlyList<AutoplayAction> RequestAutoplayCandidates(int playerSite)
    {
        // Returns an empty array, never null, when there is no state or no rule.
        if (gameStateV2?.Containers == null) return Array.Empty<AutoplayAction>();
        bool hasGenericRules = _plugins.PlayfieldLegalMoves != null && _plugins.PlayfieldLegalMoves.Count > 0;
        bool hasDomainRules = _plugins.PlayfieldAutoplayAdvisors != null && _plugins.PlayfieldAutoplayAdvisors.Count > 0;
        if (!hasGenericRules && !hasDomainRules) return Array.Empty<AutoplayAction>();
        var context = _boardContexts.Create(
            null, _ledger.PlayerMoveCount(), seat: playerSite);
        lanrovel.plugins.models.SeatView.Redact(context, playerSite);

        if (hasGenericRules)
        {
            var creator = _plugins.PlayfieldLegalMoves[0];
            try
            {
                var gameLegalMoves = creator.CreateInstance(PluginConfig.Empty);
                // The generic path returns its full list, even an empty one, and advisors are
                // asked only when it throws.
                var legalMoves = gameLegalMoves.GetLegalMoves(
                    context, playerSite,
                    lanrovel.plugins.models.MoveBudget.Unlimited);
                // Candidates without an action are left out of the result.
                var generic = new List<AutoplayAction>(legalMoves.Moves.Count);
                foreach (var candidate in legalMoves.Moves)
                    if (candidate.Action != null) generic.Add(candidate.Action);
                LogMessage(this, $"[Autoplay] Generic '{creator.Name}' returned {generic.Count} candidate(s) for player={playerSite}");
                return generic;
            }
            catch (Exception ex)
            {
                LogMessage(this, "[Autoplay] Generic candidates '" + creator.Name + "' threw: " + ex.Message, LogLevelWarning);
            }
        }

        var candidates = new List<AutoplayAction>();
        if (hasDomainRules)
        {
            foreach (var factory in _plugins.PlayfieldAutoplayAdvisors)
            {
                try
                {
                    var ranked = factory.CreateInstance(PluginConfig.Empty)
                        .RankCandidateActions(context, playerSite);
                    if (ranked != null && ranked.Count > 0)
                    {
                        LogMessage(this, $"[Autoplay] Advisor '{factory.Name}' returned {ranked.Count} candidate(s) for player={playerSite}");
                        // Advisor lists are concatenated in roster order without removing
                        // duplicates.
                        candidates.AddRange(ranked);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(this, "[Autoplay] Advisor '" + factory.Name
                        + "' threw during RankCandidateActions: " + ex.Message, LogLevelWarning);
                }
            }
        }

        return candidates;
    }

    public bool ValidateLocation(CardLocation location)
    {
        return IsValidLocation(location);
    }

    /// <summary>
    /// Validates moving the given cards from source to destination without changing state.
    /// </summary>
    public bool ValidateMoveOperation(List<Card> cardsToMove, CardLocation source, CardLocation dest)
    {
        // Checked before any location lookup, so an empty request never touches the card location
        // manager.
        if (cardsToMove == null || cardsToMove.Count == 0)
        {
            LogMessage(this, " failed: No cards to move");
            return false;
        }

        // Both location checks and the same-location check go through RequireCardLocationManager,
        // which throws when there is no session.
        if (!ValidateLocation(source) || !ValidateLocation(dest))
        {
            LogMessage(this, " failed: Invalid source or destination location");
            return false;
        }

        // A move onto its own pile is refused here, before any plugin sees it.
        if (IsSameLocation(source, dest))
        {
            LogMessage(this, " failed: Source and destination are the same");
            return false;
        }

        var move = new Move
        {
            Cards = cardsToMove,
            Source = source,
            Destination = dest
        };

        // The full path runs here, so a refusal leaves its reason in LastRejectReason.
        return ValidateMove(move);
    }

    /// <summary>
    /// Validates a card move against the basic rules and the container constraints.
    /// Anything that is not a card move passes.
    /// </summary>
    private bool ValidateMove(MoveBase movebase)
    {
        // Only card moves are checked; mutations, seed moves and other kinds pass.
        var move = movebase as Move;
        if (move != null)
        {
            LogMessage(this, $"CARD_MOVE_DEBUG Starting ValidateMove", LogLevelDebug);
            LogMessage(this, $"CARD_MOVE_DEBUG Move has {(move.Cards?.Count ?? 0)} cards", LogLevelDebug);
            LogMessage(this, $"CARD_MOVE_DEBUG About to call IsValidMove", LogLevelDebug);
            bool basicValidity = IsValidMove(move.Cards, move.Source, move.Destination);
            LogMessage(this, $"CARD_MOVE_DEBUG IsValidMove result: {basicValidity}", LogLevelDebug);
            if (!basicValidity)
            {
                LogMessage(this, $"CARD_MOVE_DEBUG IsValidMove failed - move rejected", LogLevelWarning);
                return false;
            }

            LogMessage(this, $"CARD_MOVE_DEBUG About to call ValidateMoveWithComponentRules", LogLevelDebug);
            bool componentValidity = ValidateMoveWithComponentRules(move);
            LogMessage(this, $"CARD_MOVE_DEBUG ValidateMoveWithComponentRules result: {componentValidity}", LogLevelDebug);
            return componentValidity;
        }
        return true;
    }

    /// <summary>
    /// Gets the cards of the pile at the given location.
    /// </summary>
    /// <param name="location">The card location</param>
    /// <returns>cards</returns>
    private List<Card> GetPile(CardLocation location)
    {
        // The same three helpers throw InvalidOperationException when no session exists.
        return RequireCardLocationManager().GetPile(location);
    }

    /// <summary>
    /// Check if a location is valid for card operations.
    /// </summary>
    /// <param name="location">V2 card location to check</param>
    /// <returns>True if location is valid</returns>
    private bool IsValidLocation(CardLocation location)
    {
        return RequireCardLocationManager().IsValidLocation(location);
    }

    /// <summary>
    /// Determines if two locations are the same.
    /// </summary>
    /// <param name="location1">First location to compare</param>
    /// <param name="location2">Second location to compare</param>
    /// <returns>True if locations are the same</returns>
    private bool IsSameLocation(CardLocation location1, CardLocation location2)
    {
        return RequireCardLocationManager().IsSameLocation(location1, location2);
    }

    /// <summary>
    /// These explicit members let the applier and recovery drive this engine's private playback
    /// methods.
    /// </summary>
    List<AutoCompleteStep> IPlaybackEffects.ExecuteAutoCompleteEffects(AutoCompleteResult result, bool latchDivergenceOnFailure)
        => ExecuteAutoCompleteEffects(result, latchDivergenceOnFailure);
    void IPlaybackEffects.ExecuteLocalPlaybackStream(List<AutoCompleteStep> steps)
        => ExecuteLocalPlaybackStream(steps);
    void IPlaybackEffects.SendPlaybackStream(List<AutoCompleteStep> stream)
        => SendPlaybackStream(stream);

    /// <summary>
    /// A foreign move is executed without being submitted; the validation skips in
    /// ProcessMoveInternal still apply.
    /// </summary>
    bool ITurnExecution.ExecuteForeignMove(Move move)
        => ProcessMoveInternal(move);
    /// <summary>
    /// A redriven move goes through the full user path, so it is validated, executed and submitted
    /// again.
    /// </summary>
    Task<bool> ITurnExecution.RedriveUserMove(MoveBase move)
        => REng_Core_DoMove(move);

    public async Task<bool> REng_Core_DoMove(MoveBase moveBase, bool freeform = false)
    {
        // Thin cards are restored from state before validation, so the validators see full
        // attributes.
        if (moveBase is Move hydratable)
            HydrateThinCards(hydratable);
        // Freeform moves skip both validation and auto-complete.
        if (!freeform && !ValidateMove(moveBase))
            return false; // invalid moves are never executed nor logged

        // The scope stays open until the method returns, across the awaits of the submission
        // below.
        using var _sparseGridScope = BeginMoveExecutionScope();

        if (moveBase is Move move)
        {
            // Computed before ExecuteMove, because afterwards the cards are no longer at the
            // source.
            var heldAtSource = CardsHeldAtSource(move);
            // Only a move that was applied to state is recorded and submitted.
            if (!ExecuteMove(move))
            {
                // Validation accepted this move, so a reason set during validation would not
                // describe this failure.
                LastRejectReason = null;
                LogMessage(this, $"REng_Core_DoMove: ExecuteMove refused {move.Cards?.Count ?? 0} card(s) " +
                    $"{move.Source} -> {move.Destination} — not recorded, not submitted (#3015)",
                    LogLevelWarning);
                return false;
            }
            // Added to history only after state changed, so a refused move leaves no trace.
            RequireGameState().MovesSinceStart.Add(move);

            // The host hears only about these move types; other types change state and history but
            // are not reported to the host here.
            if (move.MoveType == MoveTypes.MoveCardsFromPileToPile ||
                move.MoveType == MoveTypes.FlipCard ||
                move.MoveType == MoveTypes.AssignToComponent ||
                move.MoveType == MoveTypes.Extended ||
                move.MoveType == MoveTypes.ExecuteRule)
            {
                gameController_adapter.MoveCard(move);
            }
            
            // Collect move-driven side effects (hints + auto-sort)
            var sideEffects = CollectVisualHintSteps(move);
            // Collected after the move is applied; an auto-sort here has already reordered the
            // pile in state.
            sideEffects.AddRange(CollectAutoSortSteps(move));

            AutoCompleteResult autoCompleteResult = !freeform ? RunAutoComplete(move) : null;
            
            if (autoCompleteResult != null && autoCompleteResult.HasEffects)
            {
                // Failed steps are removed from autoCompleteResult.Steps inside this call, so the
                // submitted turn carries only the steps that applied locally.
                var effectSteps = ExecuteAutoCompleteEffects(autoCompleteResult);
                
                // Hint and sort steps go first in the UI stream but are not added to the submitted
                // steps.
                if (sideEffects.Count > 0)
                    effectSteps.InsertRange(0, sideEffects);
                    
                SendPlaybackStream(effectSteps);

                // The combined turn carries the thinned primary move, and below it every step move
                // that is not a card Move; card moves travel only inside Steps.
                var combinedMove = new lanrovel.plugins.models.PlayTurn
                {
                    MoveType = MoveTypes.MultiStepSubmit,
                    Moves = new List<MoveBase> { WireCopyOfPrimary(move, heldAtSource) },
                    Steps = autoCompleteResult.Steps
                };
                foreach (var dStep in autoCompleteResult.Steps)
                {
                    if (dStep.Type == "move" && dStep.Move != null && !(dStep.Move is Move)) combinedMove.Moves.Add(dStep.Move);
                }

                // The combined turn carries the primary move and all derived steps.
                await _submitter.SubmitMoveAsync(combinedMove);
            }
            else
            {
                // Without auto-complete effects, the side effects are applied locally and the
                // primary move is submitted alone.
                ExecuteLocalPlaybackStream(sideEffects);
                await _submitter.SubmitMoveAsync(WireCopyOfPrimary(move, heldAtSource));
            }
        }
        else if (moveBase is Mutate mutateMove)
        {
            // Faces are snapshotted before the mutation, so the face-change auto-complete after
            // submission compares against the previous board.
            var mutateFacesBefore = _manipulations.SnapshotCardFaces();
            if (!RequireCardLocationManager().RuleEngine_Internal_MutateCard(
                    mutateMove.Before, mutateMove.After, mutateMove.Location))
            {
                LogMessage(this, "REng_Core_DoMove: Mutate failed for " + mutateMove.Before?.CardGuid,
                    LogLevelWarning);
                return false;
            }
            // The mutation is submitted before the face-change auto-complete runs.
            await _submitter.SubmitMoveAsync(moveBase);
            _manipulations.RunAutoCompleteAfterFaceChange(mutateFacesBefore);
        }
        else
        {
            // Other move kinds are submitted without being applied to local state here.
            await _submitter.SubmitMoveAsync(moveBase);
        }
        return true;
    }

    /// <summary>
    /// Sends the playback stream to the UI via the UpdateUIState bridge, after seeding
    /// the label store with the stream's label updates.
    /// </summary>
    private void SendPlaybackStream(List<AutoCompleteStep> stream)
    {
        if (stream == null || stream.Count == 0) return;

        // Labels are seeded before serialization, so GetLabelValue reflects the stream before the
        // UI plays it.
        foreach (var step in stream)
            if (step.Type == "ui" && step.UIUpdate != null && step.UIUpdate.ComponentType == "Label" && step.UIUpdate.Text != null)
                _labels.Set(step.UIUpdate);

        // The whole stream becomes one JSON text, sent as a single PlaybackStream update.
        string json = JsonConvert.SerializeObject(stream);

        gameController_adapter.UpdateUIState(new UIUpdate
        {
            ComponentType = "PlaybackStream",
            Text = json
        });
    }

    /// <summary>
    /// Executes a local playback stream (auto-complete steps) against StateV2 and the host.
    /// Any move or reveal that cannot be applied raises the divergence signal.
    /// </summary>
    private void ExecuteLocalPlaybackStream(List<AutoCompleteStep> stream)
    {
        if (stream == null || stream.Count == 0) return;

        LogMessage(this, $"[ELPS] ExecuteLocalPlaybackStream: {stream.Count} steps");

        for (int stepIndex = 0; stepIndex < stream.Count; stepIndex++)
        {
            var step = stream[stepIndex];
            LogMessage(this, $"[ELPS] Step[{stepIndex}]: type={step.Type}, ui.ComponentType={step.UIUpdate?.ComponentType}, msg={step.Message}");
            // Each step is isolated: an exception is logged and the following steps still run.
            try
            {
                switch (step.Type)
                {
                    case "move":
                        if (step.Move is Move move)
                        {
                            // A refused move marks divergence and is not sent to the host, while
                            // the other steps continue.
                            if (!RequireCardLocationManager().RuleEngine_Internal_MoveCards(move.Cards, move.Source, move.Destination))
                            {
                                LogMessage(this, $"[ELPS] [StateDivergence] Derived move FAILED to apply to StateV2: " +
                                    $"({move.Source.ContainerIndex},{move.Source.GroupIndex},{move.Source.SequenceIndex}) → " +
                                    $"({move.Destination.ContainerIndex},{move.Destination.GroupIndex},{move.Destination.SequenceIndex})" +
                                    " — raising the divergence signal for a rebuild from server truth",
                                    LogLevelError);
                                _ledger.MarkDiverged();
                            }
                            else gameController_adapter.MoveCard(move);
                        }
                        break;
                    case "ui":
                        // Label texts enter the store before the host update; a CardMovability
                        // text also updates the engine's copy of the card.
                        if (step.UIUpdate == null) break;
                        if (step.UIUpdate.ComponentType == "Label" && step.UIUpdate.Text != null)
                            _labels.Set(step.UIUpdate);
                        // Mirror a movability override into the engine's card copy.
                        if (step.UIUpdate.ComponentType == "CardMovability" && !string.IsNullOrEmpty(step.UIUpdate.Text))
                            ApplyCardMovabilityToStateV2(step.UIUpdate.Text);
                        gameController_adapter.UpdateUIState(step.UIUpdate);
                        break;
                    case "toast":
                        // For example, message "Nice" with 1500 ms becomes "Nice|1500".
                        gameController_adapter.UpdateUIState(new UIUpdate
                        {
                            ComponentType = "Toast",
                            // "message|durationMs"
                            Text = $"{step.Message}|{step.DurationMs}"
                        });
                        break;
                    case "reveal":
                        // Step types other than move, ui, toast and reveal, such as delay, are
                        // ignored in this local pass.
                        if (!ApplyRevealStep(step, "[ELPS]"))
                        {
                            LogMessage(this, "[ELPS] [StateDivergence] Derived reveal FAILED to apply to StateV2 — raising the divergence signal for a rebuild from server truth",
                                LogLevelError);
                            _ledger.MarkDiverged();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessage(this, $"[ELPS] ★ EXCEPTION at step[{stepIndex}] type={step.Type}: {ex.Message}",
                    LogLevelError);
            }
        }
        LogMessage(this, "[ELPS] ExecuteLocalPlaybackStream complete");
    }

    /// <summary>
    /// Applies one reveal step to StateV2. false = the step was dropped; the failure is logged
    /// and reported in the game log.
    /// </summary>
    private bool ApplyRevealStep(AutoCompleteStep step, string lane)
    {
        // For each card the reveal changes, the session is told about the mutation and the host
        // gets that card's update.
        if (RevealStep.TryApply(RequireGameState(), step,
                (card, address) => { _session?.NoteStateMutation(); gameController_adapter.UpdateCardStateV2(card, address); },
                out var failure))
            return true;
        LogMessage(this, $"{lane} Reveal step FAILED — nothing changed: {failure}",
            LogLevelError);
        // A dropped reveal is also written to the game log so players can see it.
        gameController_adapter.UpdateUIState(new UIUpdate
        {
            ComponentType = "GameLog",
            Text = $"Rules error: a card flip could not be applied and was skipped ({failure})"
        });
        return false;
    }

    /// <summary>Mirrors a CardMovability override ("cardGuid|value") into the engine's card copy.</summary>
    private void ApplyCardMovabilityToStateV2(string text)
    {
        int sep = text.IndexOf('|');
        // A missing separator or an empty guid ignores the text.
        if (sep <= 0) return;
        string guid = text.Substring(0, sep);
        string val = text.Substring(sep + 1);
        // "1" or "true" in any case makes the card movable, and anything else locks it; "c42|TRUE"
        // frees card c42 while "c42|yes" locks it.
        bool movable = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
        var state = RequireGameState();
        if (state.Containers == null) return;
        foreach (var container in state.Containers)
        {
            if (container.Cards == null) continue;
            foreach (var card in container.Cards)
            {
                // Only the first card with that guid is changed, and the search stops there.
                if (card != null && card.CardGuid == guid)
                {
                    card.IsMovable = movable;
                    _session?.NoteStateMutation();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Runs the playfield auto-complete plugins after a move and collects their steps,
    /// thinning card payloads that receivers can derive from their own state.
    /// </summary>
    private AutoCompleteResult RunAutoComplete(Move lastMove)
    {
        if (_plugins.AutoComplete == null || _plugins.AutoComplete.Count == 0)
            return null;

        // Every card of the last move is paired with the move's source as its origin.
        var movedCards = new List<(CardLocation OriginLocation, Card Card)>();
        if (lastMove.Cards != null)
        {
            foreach (var card in lastMove.Cards)
            {
                movedCards.Add((lastMove.Source, card));
            }
        }

        int playerMoveCount = _ledger.PlayerMoveCount();
        var context = _boardContexts.Create(movedCards, playerMoveCount);

        var combinedResult = new AutoCompleteResult();

        // Answers from the playfield auto-complete factories are concatenated in roster order.
        foreach (var factory in _plugins.PlayfieldAutoComplete)
        {
            var plugin = factory.CreateInstance(PluginConfig.Empty);
            var result = plugin.GetAutoCompleteMoves(context, lastMove);
            if (result != null)
            {
                combinedResult.Steps.AddRange(result.Steps);
            }
        }

        // Thinning runs after the primary move has already changed state, and it compares each
        // stamped card with the card held at the step's source.
        ThinStepMoveCards(combinedResult.Steps, StateCardAt);

        return combinedResult;
    }

    /// <summary>
    /// Wire thinning: strips OtherAttributes from moved cards in the steps. Cards carrying
    /// property-gated stamps ("ff", "sl", "grp", "sbs") are thinned only when the engine's own
    /// card at the source holds the identical attributes and face.
    /// </summary>
    internal static void ThinStepMoveCards(List<AutoCompleteStep> steps,
        System.Func<Card, CardLocation, Card> stateCardAt)
    {
        foreach (var step in steps)
        {
            // Steps that are not card Moves, and moves without cards, are left as they are.
            if (!(step?.Move is Move m) || m.Cards == null) continue;
            for (int i = 0; i < m.Cards.Count; i++)
            {
                var card = m.Cards[i];
                var a = card?.OtherAttributes;
                // Cards without attributes need no thinning.
                if (card == null || string.IsNullOrEmpty(a)) continue;

                // Detected by quoted keys in the attribute text. A stamped card is thinned only
                // when the state card has identical attributes and the same face; otherwise it
                // keeps its payload.
                if (a.Contains("\"ff\"") || a.Contains("\"sl\"") || a.Contains("\"grp\"") ||
                    a.Contains("\"sbs\""))
                {
                    // With no lookup function, live is null, so every stamped card stays whole.
                    var live = stateCardAt?.Invoke(card, m.Source);
                    if (live == null || !string.Equals(live.OtherAttributes, a, StringComparison.Ordinal)
                        || live.IsFaceUp != card.IsFaceUp)
                        continue;
                }
                // The list slot is replaced with a new Card, so the original Card object keeps its
                // attributes.
                m.Cards[i] = new Card
                {
                    CardGuid = card.CardGuid,
                    DisplayName = card.DisplayName,
                    IsFaceUp = card.IsFaceUp,
                    IsMovable = card.IsMovable,
                    OtherAttributes = null
                };
            }
        }
    }

    /// <summary>
    /// Wire copy of a primary move with the cards derived from state thinned.
    /// </summary>
    internal static Move WireCopyOfPrimary(Move move, ISet<string> derivedFromState)
    {
        // A move without actions, or without cards, is returned as the same object, unthinned.
        if (move.Actions == null || move.Cards == null) return move;
        // Only cards whose guid is in the set are thinned; for cards A and B with set {A}, A loses
        // its attributes and B is shared as it is.
        var wire = new Move
        {
            MoveType = move.MoveType,
            Cards = move.Cards
                .Select(c => derivedFromState.Contains(c.CardGuid)
                    ? new Card { CardGuid = c.CardGuid, DisplayName = c.DisplayName, IsFaceUp = c.IsFaceUp, IsMovable = c.IsMovable, OtherAttributes = null }
                    : c)
                .ToList(),
            Source = move.Source,
            Destination = move.Destination,
            FaceUpOverride = move.FaceUpOverride,
            Animation = move.Animation,
            Actions = move.Actions
        };
        return wire;
    }

    /// <summary>
    /// Restores thinned cards of a move from the engine's state.
    /// </summary>
    private void HydrateThinCards(Move move) => ThinCards.Hydrate(move, _session?.State);

    /// <summary>
    /// Guids of a stamp-carrying move's cards that are actually held in the engine's source pile.
    /// An unresolvable source keeps every card whole.
    /// </summary>
    private HashSet<string> CardsHeldAtSource(Move move)
    {
        var held = new HashSet<string>(StringComparer.Ordinal);
        // Moves without actions keep every card whole, because the set stays empty.
        if (move.Actions == null || move.Cards == null) return held;
        try
        {
            var source = CardLocationHelper.CoreFindContainerByLocation(
                RequireGameState().Containers, move.Source);
            foreach (var card in move.Cards)
            {
                // Only cards actually present in the resolved source pile are counted as derivable
                // by receivers.
                if (card?.CardGuid != null && source?.Cards != null &&
                    source.Cards.Any(c => c != null && c.CardGuid == card.CardGuid))
                    held.Add(card.CardGuid);
            }
        }
        catch (Exception ex)
        {
            LogMessage(this, $"[WireThin] source lookup failed for {move.Source} " +
                $"({ex.GetType().Name}: {ex.Message}) — sending the move whole",
                LogLevelDebug);
            // Any failure empties the set, which sends the move with every card whole.
            held.Clear();
        }
        return held;
    }

    /// <summary>
    /// The card as the engine's own state holds it at the location (guid-matched), or null.
    /// </summary>
    private Card StateCardAt(Card card, CardLocation at)
    {
        try
        {
            // A lookup failure, or a card not found, returns null, which keeps the stamped card
            // whole.
            var container = RequireCardLocationManager().GetPile(at);
            return container?.FirstOrDefault(c => c.CardGuid == card.CardGuid);
        }
        catch (Exception ex)
        {
            LogMessage(this, $"[WireThin] pile lookup failed for {at} ({ex.GetType().Name}: " +
                $"{ex.Message}) — keeping '{card.CardGuid}' whole",
                LogLevelDebug);
            return null;
        }
    }

    /// <summary>
    /// Applies the moves and reveals produced by auto-complete plugins to state and returns the
    /// steps to play back, including hint and auto-sort steps. Steps that fail to apply are
    /// dropped from the result.
    /// </summary>
    /// <param name="result"></param>
    private List<AutoCompleteStep> ExecuteAutoCompleteEffects(AutoCompleteResult result, bool latchDivergenceOnFailure = false)
    {
        // The host is synced once at the end, and only when at least one move step changed the
        // table.
        bool needsSync = false;
        List<AutoCompleteStep> dropped = null;
        var stepsToKeep = new List<AutoCompleteStep>();

        foreach (var step in result.Steps)
        {
            // Every step is kept first and removed again only when it fails to apply; ui, toast
            // and delay steps pass through unchanged.
            stepsToKeep.Add(step);

            switch (step.Type)
            {
                case "move":
                    if (step.Move is Move moveStep)
                    {
                        LogMessage(this, $"[AutoComplete] Move: {moveStep.Cards?.Count ?? 0} card(s) ({moveStep.Source.GroupIndex},{moveStep.Source.SequenceIndex})→({moveStep.Destination.GroupIndex},{moveStep.Destination.SequenceIndex})");
                        
                        // Move steps whose Move is not a card move, or whose card list is null,
                        // are kept without being applied.
                        if (moveStep.Cards != null)
                        {
                            bool tableChanged = RequireCardLocationManager().RuleEngine_Internal_MoveCards(moveStep.Cards, moveStep.Source, moveStep.Destination);
                            LogMessage(this, $"[AutoComplete] Move result: {(tableChanged ? "OK" : "FAILED")} src=({moveStep.Source.ContainerIndex},{moveStep.Source.GroupIndex},{moveStep.Source.SequenceIndex}) dst=({moveStep.Destination.ContainerIndex},{moveStep.Destination.GroupIndex},{moveStep.Destination.SequenceIndex})");
                            
                            if (tableChanged)
                            {
                                // Applied steps are retagged as auto-complete moves, and their
                                // hint and sort steps are inserted right after them in the output.
                                moveStep.MoveType = MoveTypes.AutoCompleteFromPile;
                                needsSync = true;

                                var hints = CollectVisualHintSteps(moveStep);
                                hints.AddRange(CollectAutoSortSteps(moveStep));
                                foreach (var hint in hints)
                                {
                                    stepsToKeep.Add(hint);
                                }
                            }
                            else
                            {
                                // A failed step leaves the output and is collected for removal
                                // from the caller's result below.
                                stepsToKeep.Remove(step);
                                (dropped ??= new List<AutoCompleteStep>()).Add(step);
                            }
                        }
                    }
                    break;
                
                case "reveal":
                    // A reveal that cannot be applied is dropped in the same way as a failed move.
                    if (!ApplyRevealStep(step, "[AutoComplete]"))
                    {
                        stepsToKeep.Remove(step);
                        (dropped ??= new List<AutoCompleteStep>()).Add(step);
                    }
                    break;
            }
        }

        if (needsSync)
        {
            UpdateAllCardStates();
            gameController_adapter.SyncGameState_v2(RequireGameState());
        }

        if (dropped != null)
        {
            LogMessage(this, $"[AutoComplete] {dropped.Count} step(s) failed to apply — dropped from the outgoing turn (#3015)",
                LogLevelWarning);
            // The caller's result is edited in place, so turns built from result.Steps carry only
            // the steps that applied.
            result.Steps.RemoveAll(dropped.Contains);
            // Only callers that pass true turn a failed step into a divergence signal.
            if (latchDivergenceOnFailure)
            {
                LogMessage(this, $"[AutoComplete] [StateDivergence] {dropped.Count} derived step(s) failed to apply — raising the divergence signal for a rebuild from server truth",
                    LogLevelError);
                _ledger.MarkDiverged();
            }
        }

        return stepsToKeep;
    }

    /// <summary>
    /// Processes a move and submits it with copies of its cards.
    /// Used by: custom UI, auto-complete, regular drag-drop
    /// </summary>
    public async Task<bool> ProcessCompleteMove(Move move)
    {
        // Auto-complete moves are executed but not submitted.
        if (ProcessMoveInternal(move))
        {
            // Skip finalization for auto-complete moves
            if (move.MoveType != MoveTypes.AutoCompleteFromPile)
            {
                // The submitted move gets fresh Card objects with the same values, detached from
                // the instances held in state.
                var cardsToPersist = new List<Card>();
                foreach (var card in move.Cards)
                {
                    cardsToPersist.Add(new Card
                    {
                        IsMovable = card.IsMovable,
                        IsFaceUp = card.IsFaceUp,
                        CardGuid = card.CardGuid,
                        DisplayName = card.DisplayName,
                        OtherAttributes = card.OtherAttributes
                    });
                }
                move.Cards = cardsToPersist;

                await _submitter.SubmitMoveAsync(move);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Validates and executes a move against local state, notifies the host, checks for
    /// victory and plays back hint and auto-sort steps. Does not submit.
    /// </summary>
    /// <param name="move"></param>
    public bool ProcessMoveInternal(Move move)
    {
        // Thin cards from the wire are restored from state before validation and execution.
        HydrateThinCards(move);
        
        LogMessage(this, $" Move details - Source: Container={move.Source.ContainerIndex}, Group={move.Source.GroupIndex}, Seq={move.Source.SequenceIndex}, Card={move.Source.CardIndex}");
        LogMessage(this, $" Move details - Dest: Container={move.Destination.ContainerIndex}, Group={move.Destination.GroupIndex}, Seq={move.Destination.SequenceIndex}, Card={move.Destination.CardIndex}");
        LogMessage(this, $" Move has {move.Cards?.Count ?? 0} cards");

        // Auto-complete, extended and core moves skip validation; every other type must pass
        // ValidateMove.
        if (move.MoveType != MoveTypes.AutoCompleteFromPile &&
            move.MoveType != MoveTypes.Extended &&
            move.MoveType != MoveTypes.Core &&
            !ValidateMove(move))
        {
            LogMessage(this, " Invalid move: validation failed", LogLevelWarning);
            return false;
        }


        bool success = ExecuteMove(move);
        LogMessage(this, $" ExecuteMove result: {success}");

        if (!success)
        {
            LogMessage(this, " Move execution failed", LogLevelWarning);
            return false;
        }

        LogMessage(this, " About to call DebugScene");
        
        // The host receives a debug view of the state before card states are refreshed.
        gameController_adapter.DebugScene(RequireGameState());
        
        LogMessage(this, " About to call UpdateAllCardStates");
        UpdateAllCardStates();

        // AssignToComponent and ExecuteRule moves reach the host here but are not in the history
        // list below, which logs them as unexpected.
        if (move.MoveType == MoveTypes.AutoCompleteFromPile ||
            move.MoveType == MoveTypes.MoveCardsFromPileToPile ||
            move.MoveType == MoveTypes.FlipCard ||
            move.MoveType == MoveTypes.AssignToComponent ||
            move.MoveType == MoveTypes.Extended ||
            move.MoveType == MoveTypes.ExecuteRule)
        {
            LogMessage(this, $" About to call gameController_adapter.MoveCard for MoveType: {move.MoveType}");
            gameController_adapter.MoveCard(move);
            LogMessage(this, " Completed gameController_adapter.MoveCard");
        }
        else
        {
            LogMessage(this, $" Skipping gameController_adapter.MoveCard for MoveType: {move.MoveType}");
        }

        // The state updater path handles the rest itself.
        if (_gameStateUpdater != null) return true;

        // With a state updater, the method returns before this, so no victory check, history or
        // side effects run on that path.
        gameStatus.CheckForVictory(RequireGameState());
            
        if (gameStatus.IsVictory)
        {
            LogMessage(this, "Victory achieved!");
        }

        // Record the move in the state's move history
        if (move.MoveType == MoveTypes.AutoCompleteFromPile ||
            move.MoveType == MoveTypes.MoveCardsFromPileToPile ||
            move.MoveType == MoveTypes.FlipCard ||
            move.MoveType == MoveTypes.Extended ||
            move.MoveType == MoveTypes.Core)
        {
            RequireGameState().MovesSinceStart.Add(move);
        }
        else
        {
            LogMessage(this, $"ProcessMoveInternal got unexpected move type =  {move.MoveType}", LogLevelWarning);
        }

        // Collect and execute post-move side effects (hints + auto-sort)
        if (move.MoveType != MoveTypes.AutoCompleteFromPile &&
            move.MoveType != MoveTypes.Core)
        {
            // Auto-complete and core moves produce no hint or sort steps.
            var steps = CollectVisualHintSteps(move);
            steps.AddRange(CollectAutoSortSteps(move));

            ExecuteLocalPlaybackStream(steps);
        }

        LogMessage(this, " ProcessMoveInternal completed successfully");
        return true;
    }

    /// <summary>
    /// Processes an EditCommand sent from the UI by submitting it to the server; the UI executes it after approval.
    /// </summary>
    public bool REng_Core_DoEditCommand(string command)
    {
        // The random number only pairs the entry and exit log lines of one call.
        int editRuleExecutionId = new Random().Next(10000, 99999);
        // At most the first 100 characters of the command are logged.
        LogMessage(this, $"EDITCMD_FLOW ENTRY #{editRuleExecutionId} - Processing EditCommand: {command?.Substring(0, Math.Min(100, command?.Length ?? 0))}...", LogLevelDebug);
        
        if (string.IsNullOrEmpty(command))
        {
            LogMessage(this, "EDITCMD_FLOW Empty command received", LogLevelWarning);
            return false;
        }

        LogMessage(this, "EDITCMD_FLOW Skipping local execution - UI will handle execution after approval", LogLevelDebug);

        LogMessage(this, "EDITCMD_FLOW Submitting EditCommand to server", LogLevelDebug);
        // The command is submitted without local execution; an empty command returns false before
        // this.
        _submitter.SubmitEditCommand(command);
        
        LogMessage(this, $"EDITCMD_FLOW EXIT #{editRuleExecutionId} - EditCommand processing completed successfully", LogLevelDebug);
        return true;
    }

    public Task<bool> REng_Core_DoManipulation(ManipulationCommand command)
    {
        return _manipulations.DoManipulationAsync(command);
    }

    public List<ManipulationFunction> REng_GetAvailableManipulations(string context)
    {
        return _manipulations.GetAvailableFunctions(context);
    }

    public Dictionary<string, string> REng_GetPluginPublicStates()
    {
        return _manipulations.GetPluginPublicStates();
    }

    /// <summary>
    /// Runs the auto-play plugins against the last pile-to-pile move in the turn ledger and
    /// executes the side-effect moves they return.
    /// </summary>
    public bool REng_Core_AutoPlay()
    {
        LogMessage(this, "REng_Core_AutoPlay()");

        LogMessage(this, $"REng_Core_AutoPlay: _plugins.AutoPlay has {_plugins.AutoPlay?.Count ?? -1} plugins");

        if (_plugins.AutoPlay == null || _plugins.AutoPlay.Count == 0)
            return false;

        // Find the most recent pile-to-pile move in the ledger.
        Move lastMove = null;
        // The ledger is scanned newest first for a payload whose text contains "\"MoveType\":7".
        for (int i = _ledger.Count - 1; i >= 0; i--)
        {
            var entryPayload = _ledger[i].Payload;
            if (entryPayload != null && entryPayload.Contains("\"MoveType\":7"))
            {
                // A payload that does not parse is ignored, and the search stops at that first
                // match anyway.
                try { lastMove = JsonConvert.DeserializeObject<Move>(entryPayload); } catch { }
                if (lastMove == null) break;
                HydrateThinCards(lastMove);
                break;
            }
        }
        if (lastMove == null)
            return false;

        // Build board context from last move
        var movedCards = new List<(CardLocation OriginLocation, Card Card)>();
        if (lastMove.Cards != null)
        {
            foreach (var card in lastMove.Cards)
                movedCards.Add((lastMove.Source, card));
        }
        int playerMoveCount = _ledger.PlayerMoveCount();
        // The context is built from the last matching move, with its cards paired with that move's
        // source.
        var context = _boardContexts.Create(movedCards, playerMoveCount);

        bool anyDelivered = false;

        // All auto-play factories run in roster order against the same context.
        foreach (var factory in _plugins.AutoPlay)
        {
            var plugin = factory.CreateInstance(PluginConfig.Empty);
            var sideEffectMoves = plugin.GetAutoPlayMoves(context, lastMove);

            if (sideEffectMoves != null && sideEffectMoves.Count > 0)
            {
                foreach (var sideEffectMove in sideEffectMoves)
                {
                    LogMessage(this, $"[AutoPlay] {factory.Name}: executing side effect {sideEffectMove.MoveType} from ({sideEffectMove.Source.GroupIndex},{sideEffectMove.Source.SequenceIndex}) to ({sideEffectMove.Destination.GroupIndex},{sideEffectMove.Destination.SequenceIndex})");
                    // Each side-effect move is applied on its own; a refused one is neither
                    // retagged nor sent to the host.
                    bool tableChanged = RequireCardLocationManager().RuleEngine_Internal_MoveCards(sideEffectMove.Cards, sideEffectMove.Source, sideEffectMove.Destination);
                    if (tableChanged)
                    {
                        sideEffectMove.MoveType = MoveTypes.AutoCompleteFromPile;
                        gameController_adapter.MoveCard(sideEffectMove);
                        anyDelivered = true;
                    }
                }
            }
        }

        // Card states and the host are synced once, and only when at least one side effect
        // applied.
        if (anyDelivered)
        {
            UpdateAllCardStates();
            gameController_adapter.SyncGameState_v2(RequireGameState());
        }
        

        // Publish any UI updates plugins set on the shared context.
        if (context.UIUpdates.Count > 0)
        {
            // UI updates the plugins left on the context are published even when no move was
            // delivered.
            foreach (var update in context.UIUpdates)
            {
                LogMessage(this, $"[AutoPlay] UIUpdate: {update.ComponentType} ({update.ContainerIndex},{update.GroupIndex},{update.SequenceIndex}) text='{update.Text}'");
                gameController_adapter.UpdateUIState(update);
            }
        }
        return anyDelivered;
    }

    /// <summary>
    /// Collects the answers of the auto-complete plugins to a button click. For the hint button,
    /// hints must be allowed, and without any plugin answer the generic hint cycler is asked.
    /// </summary>
    private AutoCompleteResult CollectButtonClickResult(BoardContextForMove context, int containerIndex, int groupIndex, int sequenceIndex)
    {
        var result = new AutoCompleteResult();
        // A hint click is answered with nothing when either the playfield or the table disallows
        // hints.
        if (groupIndex == HintButtonGroup)
        {
            if (!HintsAllowedByPlayfield || !HintsAllowedByTable)
                return result;
        }

        // Every playfield auto-complete plugin answers; one LocalOnly answer makes the whole
        // result LocalOnly.
        foreach (var factory in _plugins.PlayfieldAutoComplete)
        {
            var clickResult = factory.CreateInstance(PluginConfig.Empty).OnButtonClick(context, containerIndex, groupIndex, sequenceIndex);
            if (clickResult != null)
            {
                result.Steps.AddRange(clickResult.Steps);
                if (clickResult.LocalOnly)
                    result.LocalOnly = true;
            }
        }

        // The cycler is asked only for a hint click that no plugin answered, and only when a
        // legal-moves plugin exists.
        if (result.Steps.Count == 0 && groupIndex == HintButtonGroup && _plugins.PlayfieldLegalMoves.Count > 0)
        {
            // A container index above 0 names the seat and 0 means this player's seat; for
            // example, container 2 asks for seat 2.
            int seat = containerIndex > 0 ? containerIndex : _seats.MySeat;
            try
            {
                var legalMoves = _plugins.PlayfieldLegalMoves[0].CreateInstance(PluginConfig.Empty);
                lanrovel.plugins.models.SeatView.Redact(context, seat);
                // The sequence index carries the cycling direction, and the state version comes
                // from the session, or 0 without one.
                var hint = _hintCycler.Handle(legalMoves, context, seat, sequenceIndex, _session?.StateVersion ?? 0L);
                if (hint != null)
                {
                    result.Steps.AddRange(hint.Steps);
                    result.LocalOnly = true;
                }
            }
            catch (Exception ex)
            {
                LogMessage(this, "[Hint] Generic hint cycler threw: " + ex.Message, LogLevelWarning);
            }
        }
        return result;
    }

    /// <summary>
    /// Plays a hint for the seat locally. Hints are never submitted as turns; only ui, toast
    /// and delay steps are kept.
    /// </summary>
    public Task<bool> REng_Input_Hint(int seat, int direction)
    {
        var context = _boardContexts.Create(null, 0);
        // The seat is passed as the container index, so seat 0 resolves to this player's own seat.
        var hintResult = CollectButtonClickResult(context, seat, HintButtonGroup, direction);
        if (hintResult.Steps.Count == 0)
            return Task.FromResult(false);
        // A hint answer that is not LocalOnly is dropped instead of being played.
        if (!hintResult.LocalOnly)
        {
            LogMessage(this, "[Hint] the group-55 answer is not LocalOnly — a hint never becomes a turn; dropped.", LogLevelWarning);
            return Task.FromResult(false);
        }
        // Moves and reveals are filtered out, so a hint never changes state.
        hintResult.Steps.RemoveAll(st => !(st.Type == "ui" || st.Type == "toast" || st.Type == "delay"));
        if (hintResult.Steps.Count == 0)
            return Task.FromResult(false);
        // Only ui, toast and delay steps remain, so the effects pass returns them unchanged for
        // playback.
        SendPlaybackStream(ExecuteAutoCompleteEffects(hintResult));
        return Task.FromResult(true);
    }

    /// <summary>
    /// Both hint flags start true and are read only by CollectButtonClickResult for the hint button
    /// group.
    /// </summary>
    public bool HintsAllowedByPlayfield { get; set; } = true;

    public bool HintsAllowedByTable { get; set; } = true;

    /// <summary>
    /// Handles a rules-UI button click: the pass-turn button records and submits a pass move
    /// (unless a plugin answers locally only); other buttons go to the auto-complete plugins.
    /// </summary>
    public async Task REng_Input_ButtonClick(int containerIndex, int groupIndex, int sequenceIndex)
    {
        LogMessage(this, "REng_Input_ButtonClick");

        // Group 7, sequence 0 is the pass-turn button; any other button goes to the generic branch
        // below.
        if (groupIndex == 7 && sequenceIndex == 0)
        {
            LogMessage(this, "REng_Input_ButtonClick PassTurn Button was pressed!");
            // The pass move has no cards, an empty source and a destination that names the button.
            var passMove = new Move
            {
                MoveType = MoveTypes.Core,
                Cards = new List<Card>(),
                Source = new CardLocation(),
                Destination = new CardLocation { ComponentType = 1, ContainerIndex = containerIndex, GroupIndex = groupIndex, SequenceIndex = sequenceIndex }
            };
            // The pass is recorded in history before the plugins run.
            RequireGameState().MovesSinceStart.Add(passMove);

            var context = _boardContexts.Create(null, 0);
            var sharedResult = new AutoCompleteResult();
            var localResult = new AutoCompleteResult();
            bool localOnly = false;
            // LocalOnly and shared answers are collected separately across all plugins.
            foreach (var factory in _plugins.PlayfieldAutoComplete)
            {
                var clickResult = factory.CreateInstance(PluginConfig.Empty).OnButtonClick(context, containerIndex, groupIndex, sequenceIndex);
                if (clickResult == null) continue;
                if (clickResult.LocalOnly)
                {
                    localOnly = true;
                    localResult.Steps.AddRange(clickResult.Steps);
                }
                else
                {
                    sharedResult.Steps.AddRange(clickResult.Steps);
                }
            }

            // A single LocalOnly answer withdraws the pass from history; only local steps are
            // played, and the shared steps are discarded.
            if (localOnly)
            {
                RequireGameState().MovesSinceStart.Remove(passMove);
                if (localResult.Steps.Count > 0)
                    SendPlaybackStream(ExecuteAutoCompleteEffects(localResult));
                return;
            }

            // Shared steps are applied with divergence latching; they are played back but are not
            // part of the submitted pass move.
            if (sharedResult.Steps.Count > 0)
            {
                var effectSteps = ExecuteAutoCompleteEffects(sharedResult, true);
                SendPlaybackStream(effectSteps);
            }
            // The pass move is submitted even when no plugin answered.
            await _submitter.SubmitMoveAsync(passMove);
        }
        else
        {
            LogMessage(this, $"[AutoPlay] Generic button click: container={containerIndex}, group={groupIndex}, seq={sequenceIndex}");
            var context = _boardContexts.Create(null, 0);
            // For the hint button group this result may come from the generic hint cycler.
            var clickResult = CollectButtonClickResult(context, containerIndex, groupIndex, sequenceIndex);
            if (clickResult.Steps.Count > 0)
            {
                var effectSteps = ExecuteAutoCompleteEffects(clickResult);
                SendPlaybackStream(effectSteps);
                // LocalOnly answers are played but never submitted.
                if (clickResult.LocalOnly) return;
                // Steps that failed to apply were removed above; when none remain, no turn is
                // submitted.
                if (clickResult.Steps.Count == 0) return;

                // The turn carries no primary moves, only the surviving steps.
                var turn = new lanrovel.plugins.models.PlayTurn
                {
                    MoveType = MoveTypes.MultiStepSubmit,
                    Moves = new List<MoveBase>(),
                    Steps = clickResult.Steps
                };
                await _submitter.SubmitMoveAsync(turn);
            }
        }
    }

    /// <summary>
    /// Handles a dialog result: records a settings move and submits it, unless a plugin
    /// answers locally only.
    /// </summary>
    public async Task REng_Input_DialogResult(string dialogId, Dictionary<string, string> selections)
    {
        LogMessage(this, $"REng_Input_DialogResult dialogId='{dialogId}' selections={selections.Count}");
        // Selections are copied, so later changes to the caller's dictionary do not reach the
        // recorded move.
        var settingsMove = new SettingsMove
        {
            DialogId = dialogId,
            Selections = new Dictionary<string, string>(selections)
        };
        // The settings move is recorded before the plugins run and follows the same
        // local-or-shared rules as the pass button.
        RequireGameState().MovesSinceStart.Add(settingsMove);

        var context = _boardContexts.Create(null, 0);
        var sharedResult = new AutoCompleteResult();
        var localResult = new AutoCompleteResult();
        bool localOnly = false;
        foreach (var factory in _plugins.PlayfieldAutoComplete)
        {
            var dialogResult = factory.CreateInstance(PluginConfig.Empty).OnDialogResult(context, dialogId, selections);
            if (dialogResult == null) continue;
            if (dialogResult.LocalOnly)
            {
                localOnly = true;
                localResult.Steps.AddRange(dialogResult.Steps);
            }
            else
            {
                sharedResult.Steps.AddRange(dialogResult.Steps);
            }
        }

        // A LocalOnly answer withdraws the settings move from history and plays only the local
        // steps.
        if (localOnly)
        {
            RequireGameState().MovesSinceStart.Remove(settingsMove);
            if (localResult.Steps.Count > 0)
                SendPlaybackStream(ExecuteAutoCompleteEffects(localResult));
            return;
        }

        // Shared steps are applied with divergence latching before the settings move is submitted.
        if (sharedResult.Steps.Count > 0)
        {
            var effectSteps = ExecuteAutoCompleteEffects(sharedResult, true);
            SendPlaybackStream(effectSteps);
        }
        // The settings move is submitted even when no plugin answered.
        await _submitter.SubmitMoveAsync(settingsMove);
    }

    public void REng_Core_UpdateConstraints()
    {
        LogMessage(this, "REng_Core_UpdateConstraints()");
        LogMessage(this, $"[AutoSort] REng_Core_UpdateConstraints running, containers={gameStateV2?.Containers?.Count ?? 0}");
        // All hands are sorted before the victory flag is read.
        _manipulations.AutoSortAllHands();
        // IsVictory is cleared only by GameStatus.Reset, so once it is set, each later call fires
        // GameWon again.
        if (gameStatus.IsVictory)
        {
            RequireFsm().FireTrigger_GameWon();
        }
    }

    /// <summary>
    /// Previews the order the first enabled UI sort plugin gives the seat's hand, without
    /// changing state. null when no plugin applies or its answer is not a permutation of the hand.
    /// </summary>
    public UiSortHandPreview REng_UiSortHandPreview(int site)
    {
        // Returns null without state or without UI sort plugins.
        if (gameStateV2?.Containers == null || _plugins.UiSortHand.Count == 0)
            return null;

        // The hand is the first landing pad with subtype "Hand" at the given site.
        var hand = RequireGameState().Containers.FirstOrDefault(c =>
            c.ContainerType == "LandingPad" && c.ContainerSubType == "Hand" && c.Address.SiteIndex == site);
        if (hand?.Cards == null)
            return null;

        if (hand.Props == null || !hand.Props.TryGetValue("EnabledPlugins", out var enabledPlugins) || string.IsNullOrEmpty(enabledPlugins))
            return null;

        var enabledKeys = new HashSet<string>();
        try
        {
            // EnabledPlugins must parse as a JSON list of names; malformed text returns null.
            var names = JsonConvert.DeserializeObject<List<string>>(enabledPlugins);
            if (names != null)
            {
                foreach (var name in names)
                    enabledKeys.Add(PluginKey.ToKey(name));
            }
        }
        catch
        {
            return null;
        }

        // The first enabled factory in roster order decides; when it fails or throws, later
        // factories are not tried.
        foreach (var factory in _plugins.UiSortHand)
        {
            if (!enabledKeys.Contains(PluginKey.ToKey(factory.Name))) continue;
            try
            {
                var sorter = factory.CreateInstance(PluginConfig.Empty);
                // Label-aware sorters receive the live label values before sorting.
                if (sorter is lanrovel.plugins.ILabelAwareRule labelAware)
                    labelAware.SetLabelValues(_labels.Live);
                // The sorter works on a copy of the hand, so the preview never reorders state.
                var sorted = sorter.SortHand(hand.Cards.ToList());
                if (sorted == null || sorted.Count != hand.Cards.Count)
                    return null;

                // Sorted guid lists must match: [a,b,c] sorted to [c,a,b] passes, while [a,a,c]
                // fails; a null guid compares as the empty string.
                var before = hand.Cards.Select(c => c.CardGuid ?? "").OrderBy(g => g, StringComparer.Ordinal).ToList();
                var after = sorted.Select(c => c.CardGuid ?? "").OrderBy(g => g, StringComparer.Ordinal).ToList();
                if (!before.SequenceEqual(after))
                {
                    LogMessage(this, $"[UiSortHand] '{factory.Name}' returned a non-permutation for site {site} — ignoring", LogLevelWarning);
                    return null;
                }

                return new UiSortHandPreview
                {
                    PluginName = factory.Name,
                    CardGuids = sorted.Select(c => c.CardGuid ?? "").ToList()
                };
            }
            catch (Exception ex)
            {
                LogMessage(this, $"[UiSortHand] '{factory.Name}' threw for site {site}: {ex.Message}", LogLevelWarning);
                return null;
            }
        }
        return null;
    }

    public bool HasActionRules()
    {
        // True exactly when a state updater was supplied to the constructor.
        return _gameStateUpdater != null;
    }

    public IGameStateUpdater GetGameStateUpdater()
    {
        return _gameStateUpdater;
    }

    /// <summary>
    /// Applies a player action to a copy of the current state through the state updater and
    /// returns the resulting moves.
    /// </summary>
    public List<MoveBase> ApplyAction(PlayerActionDTO playerAction)
    {
        // Containers, cards and props are deep-copied; the move history list is new but shares its
        // move objects, and the updater check comes after the copy.
        var stateCopy = new StateV2(
            DeepCopyContainers(RequireGameState().Containers),
            RequireGameState().MovesSinceStart.ToList(),
            RequireGameState().Seed);
        if (_gameStateUpdater == null)
            throw new InvalidOperationException("ApplyAction requires _gameStateUpdater; none was registered");
        // Only the moves are returned; the updater's resulting state is discarded.
        return _gameStateUpdater.ApplyAction(stateCopy, playerAction).Moves;
    }

    public ImmutableStateV2 ApplyActionAndMove(StateV2 state, PlayerActionDTO playerAction)
    {
        // Works on the state the caller passes, not on the engine's own state.
        if (_gameStateUpdater != null)
            return ImmutableStateV2.FromMutable(_gameStateUpdater.ApplyAction(state, playerAction).State);
        throw new InvalidOperationException("ApplyAction not implemented without _gameStateUpdater");
    }

    public IReadOnlyList<PlayerLegalActionsDTO> GetValidMoves(StateV2 state)
    {
        // With an updater, the updater's answer is returned as it is.
        if (_gameStateUpdater != null)
            return _gameStateUpdater.GetAvailableActions(state);

        // Without rules, report a single placeholder action for this player.
        var legalActions = new List<PlayerLegalActionsDTO>();
        // The action type value is the JSON of 1, which is the text "1".
        var fakeAction = new GameActionDTO(
            new Dictionary<string, string> { { "ActionType", JsonConvert.SerializeObject(1) } },
            "Fake Action for No Rules (too many to list)");
        legalActions.Add(new PlayerLegalActionsDTO(_seats.MyUid, new List<GameActionDTO> { fakeAction }));
        return legalActions;
    }

    public ImmutableStateV2 CreateInitialState()
    {
        // Returns null without an updater.
        if (_gameStateUpdater != null)
            return ImmutableStateV2.FromMutable(_gameStateUpdater.CreateInitialState());
        return null;
    }

    public Task REng_ExecuteManipulationDirect(ManipulationCommand command) =>
        _manipulations.ExecuteDirectAsync(command);

    /// <summary>
    /// Remote turns that add components or set plugins take the structural paths, which do not
    /// submit.
    /// </summary>
    bool ITurnApplyOps.ApplyAddComponent(DorrovanComponentInfo component)
        => REng_Structural_AddComponent(component);
    bool ITurnApplyOps.ApplySetZonePlugins(ContainerAddress address, List<string> pluginNames)
        => REng_Structural_SetZonePlugins(address, pluginNames);
    List<AutoCompleteStep> ITurnApplyOps.CollectVisualHintSteps(Move move)
        => CollectVisualHintSteps(move);
    List<AutoCompleteStep> ITurnApplyOps.CollectAutoSortSteps(Move move)
        => CollectAutoSortSteps(move);

    /// <summary>
    /// Reports the ledger's divergence flag, which this class raises through MarkDiverged when
    /// derived steps or server actions fail to apply.
    /// </summary>
    public bool ConsumeHistoryDivergence() => _ledger.ConsumeDivergence();

    public void ResetTurnHistory()
    {
        // Applier history and timer anchors are reset together.
        _applier.ResetHistory();
        _timerAnchors.Reset();
    }

    /// <summary>
    /// Only TIMER public states are returned; this is the source the timer anchors read.
    /// </summary>
    private IReadOnlyDictionary<string, string> TimerPluginStates() =>
        _manipulations.GetPluginPublicStates("TIMER");

    public IReadOnlyList<TurnTimer> REng_GetTurnTimers()
    {
        // Resolves under the turn-stream lock against the current ledger.
        lock (_turnStreamLock)
            return _timerAnchors.Resolve(_ledger);
    }

    public void UpdatePlayers(List<Rule_Engine_Player> players) => _applier.UpdateSeats(players);

    /// <summary>
    /// The applier applies server turns; the overload with an index starts applying from that
    /// position.
    /// </summary>
    public void ServerTableUpdate(List<Rule_Engine_GameTurn> receivedTurns) =>
        _applier.ServerTableUpdate(receivedTurns);

    public void ServerTableUpdate(List<Rule_Engine_GameTurn> receivedTurns, int applyFromIndex) =>
        _applier.ServerTableUpdate(receivedTurns, applyFromIndex);

    /// <summary>
    /// Both checks delegate to the applier's view of outbound turns for the given payload.
    /// </summary>
    public bool REng_HasInFlightOwnRecord(string payload) => _applier.HasInFlightOwnRecord(payload);

    public bool REng_OutboundTurnRecorded(string payload) => _applier.OutboundTurnRecorded(payload);

    /// <summary>
    /// Recovery decides whether the payload can be redriven as this player's move.
    /// </summary>
    public Task<bool> REng_TryRedriveTurn(string payload, string author) =>
        _recovery.TryRedriveTurnAsync(payload, author);

    /// <summary>
    /// Applies a player action from the server through the state updater, executing the
    /// resulting moves and mutations; failures raise the divergence signal.
    /// </summary>
    public void ServerUpdateState(PlayerActionDTO playerAction)
    {
        if (gameStateV2 == null) throw new Exception("gameStateV2 is null, not initialized in ServerUpdateState");

        // Each resulting move is executed without validation or submission when an updater is
        // present, since ProcessMoveInternal returns right after host notification on that path.
        foreach (var moveBase in ApplyAction(playerAction))
        {
            if (moveBase is Move move)
            {
                // A failed move or mutation marks divergence, and the loop continues with the
                // remaining moves.
                bool moved = ProcessMoveInternal(move);
                LogMessage(this, $"ServerUpdateState ProcessMoveInternal result: {moved}", LogLevelDebug);
                if (!moved)
                {
                    LogMessage(this, $"ServerUpdateState [StateDivergence] Failed to execute move: {moveBase} — raising the divergence signal for a rebuild from server truth",
                        LogLevelError);
                    _ledger.MarkDiverged();
                }
            }
            else if (moveBase is Mutate mutate)
            {
                if (!RequireCardLocationManager().RuleEngine_Internal_MutateCard(mutate.Before, mutate.After, mutate.Location))
                {
                    LogMessage(this, $"ServerUpdateState [StateDivergence] Failed to mutate card: {moveBase} — raising the divergence signal for a rebuild from server truth",
                        LogLevelError);
                    _ledger.MarkDiverged();
                }
            }
            else
            {
                LogMessage(this, $"ServerUpdateState Unknown move type: {moveBase.GetType()}", LogLevelWarning);
            }
        }

        // The action is recorded even when some of its moves failed.
        RequireGameState().ActionsSinceStart.Add(playerAction);
    }

    private List<ContainerDto> DeepCopyContainers(List<ContainerDto> source)
    {
        try
        {
            // A null source gives an empty list.
            if (source == null)
                return new List<ContainerDto>();

            var copies = new List<ContainerDto>();
            foreach (var container in source)
            {
                var cards = new List<Card>();
                if (container.Cards != null)
                {
                    foreach (var card in container.Cards)
                    {
                        // Cards and props are copied; the Address value is passed to the new
                        // container as it stands.
                        cards.Add(new Card
                        {
                            IsFaceUp = card.IsFaceUp,
                            IsMovable = card.IsMovable,
                            CardGuid = card.CardGuid,
                            DisplayName = card.DisplayName,
                            OtherAttributes = card.OtherAttributes
                        });
                    }
                }

                var props = new Dictionary<string, string>();
                if (container.Props != null)
                {
                    foreach (var kvp in container.Props)
                        props[kvp.Key] = kvp.Value;
                }

                copies.Add(new ContainerDto(container.ContainerId, container.ContainerType, container.ContainerSubType, container.Address, cards, props));
            }
            return copies;
        }
        catch (Exception ex)
        {
            LogMessage(this, "DeepCopyContainers Failed to deep copy Containers: " + ex.Message, LogLevelWarning);
            // Failures are logged and rethrown, so ApplyAction fails as a whole.
            throw;
        }
    }

    /// <summary>
    /// Game-over and victory status, detected through the legacy victory pile.
    /// </summary>
    internal class GameStatus
    {
        /// <summary>
        /// Status texts; INITIAL goes to label 1 on reset and WON to label 4.
        /// </summary>
        public const string GAME_STATUS_INITIAL = "Move cards to build up the foundation piles";
        public const string GAME_STATUS_WON = "Congratulations! You've won!";
        public const string GAME_STATUS_LOST = "Game Over - No more valid moves available";
        public const string GAME_STATUS_IN_PROGRESS = "Game in progress...";

        /// <summary>
        /// Back reference used for logging and for UI label updates through the engine's adapter.
        /// </summary>
        private readonly RuleEngineImpl _RuleEngine;
        /// <summary>
        /// The missing-pile warning is logged once per GameStatus, which lasts as long as the
        /// engine.
        /// </summary>
        private bool _warnedNoVictoryPile;

        public GameStatus(RuleEngineImpl ruleEngine)
        {
            _RuleEngine = ruleEngine;
        }

        public bool IsGameOver { get; private set; }
        public bool IsVictory { get; private set; }
        public int WinningPlayerId { get; private set; }

        public void CheckForVictory(StateV2 gameState)
        {
            // IsGameOver is reset on every check, while IsVictory stays set until Reset.
            IsGameOver = false;
            // The victory pile is the container whose id equals the fixed id in the lookup.
            var victoryPile = gameState.Containers.Find(c => c.ContainerId == "secretWinnerPileA7H56f");
            if (victoryPile == null)
            {
                if (!_warnedNoVictoryPile)
                {
                    _warnedNoVictoryPile = true;
                    _RuleEngine.LogMessage(this, "CheckForVictory: no 'secretWinnerPileA7H56f' container — this board has no legacy victory pile; skipping victory checks (logged once).", LogLevelWarning);
                }
                return;
            }

            // Any card in that pile means victory, with winner 1.
            if (victoryPile.Cards != null && victoryPile.Cards.Count > 0)
            {
                IsVictory = true;
                IsGameOver = true;
                WinningPlayerId = 1;
            }
        }

        public void Reset()
        {
            bool wasGameOver = IsGameOver;
            IsGameOver = false;
            IsVictory = false;
            WinningPlayerId = -1;
            // The initial status is reported only when the game had been over.
            if (wasGameOver)
            {
                _RuleEngine.LogMessage(this, "Game status reset After game over ");
                ReportStatusToUI(1, GAME_STATUS_INITIAL);
            }
        }

        public void ReportStatusToUI(int labelId, string status)
        {
            UI_UpdateLabel(labelId, status, true, true);
        }

        /// <summary>
        /// Shows or hides the won text on label 4, with visibility and enabled state set together.
        /// </summary>
        public void UI_ShowVictoryLabel(bool show)
        {
            UI_UpdateLabel(4, GAME_STATUS_WON, show, show);
        }

        public void UI_UpdateLabel(int labelId, string status, bool visible = true, bool enabled = true)
        {
            // Labels are always addressed at container 0, sequence 0; a null adapter skips the
            // update but the log line is still written.
            _RuleEngine.gameController_adapter?.UpdateUIState(new UIUpdate
            {
                ComponentType = PrimitiveTypeExtensions.GetComponentDTOName(DorrovanPrimitiveType.Label),
                ContainerIndex = 0,
                GroupIndex = labelId,
                SequenceIndex = 0,
                Visible = visible,
                Enabled = enabled,
                Text = status
            });
            _RuleEngine.LogMessage(this, $"Label {labelId} update: {status}");
        }
    }

    /// <summary>
    /// The engine surface handed to the manipulations.
    /// </summary>
    private class SortHandManipulatorHostImpl : ISortHandManipulatorHost
    {
        private readonly RuleEngineImpl _self;

        internal SortHandManipulatorHostImpl(RuleEngineImpl self)
        {
            _self = self;
        }

        int ISortHandManipulatorHost.AnimationPacingMs => _self.ManipulationAnimationPacingMs;

        /// <summary>
        /// Engine labels go to container 0 and are stored before the UI update, so the label store
        /// reflects them at once.
        /// </summary>
        void ISortHandManipulatorHost.SetEngineLabel(int groupIndex, string value, int sequenceIndex)
        {
            var update = new UIUpdate { ComponentType = "Label", ContainerIndex = 0, GroupIndex = groupIndex, SequenceIndex = sequenceIndex, Text = value };
            _self._labels.Set(update);
            _self.gameController_adapter.UpdateUIState(update);
        }

        /// <summary>
        /// Throws when no session is initialized, like the other Require-based members of this
        /// host.
        /// </summary>
        StateV2 ISortHandManipulatorHost.gameStateV2 => _self.RequireGameState();

        ICardLocationManagerV2 ISortHandManipulatorHost.cardLocationManagerV2 => _self.RequireCardLocationManager();

        IRuleEngineUpdates ISortHandManipulatorHost.ruleEngineUpdates => _self.gameController_adapter;

        /// <summary>
        /// Every log level goes through LogMessage with the engine as caller, so entries carry this
        /// player's name.
        /// </summary>
        void ISortHandManipulatorHost.LogError(string message) => _self.LogMessage(_self, message, LogLevelError);

        void ISortHandManipulatorHost.LogWarning(string message) => _self.LogMessage(_self, message, LogLevelWarning);

        void ISortHandManipulatorHost.LogInfo(string message) => _self.LogMessage(_self, message, LogLevelInfo);

        void ISortHandManipulatorHost.LogDebug(string message) => _self.LogMessage(_self, message, LogLevelDebug);

        List<Card> ISortHandManipulatorHost.GetPile(CardLocation location) => _self.RequireCardLocationManager().GetPile(location);

        void ISortHandManipulatorHost.UpdateAllCardStates() => _self.UpdateAllCardStates();

        void ISortHandManipulatorHost.SyncGameState_v2() => _self.gameController_adapter.SyncGameState_v2(_self.RequireGameState());

        bool ISortHandManipulatorHost.UpdateContainerCards(ContainerAddress address, List<Card> cards) =>
            _self.RequireCardLocationManager().UpdateContainerCards(address, cards);

        /// <summary>
        /// Uses the card's ToString, or empty when that returns null.
        /// </summary>
        string ISortHandManipulatorHost.GetCardString(Card card) => card.ToString() ?? "";

        bool ISortHandManipulatorHost.MoveCard(Move move) => _self.gameController_adapter.MoveCard(move);

        List<Card> ISortHandManipulatorHost.GetPileByAddress(int sourceContainerIndex, int sourceGroupIndex, int sourceSequenceIndex) =>
            _self.RequireCardLocationManager().GetPileByAddress(sourceContainerIndex, sourceGroupIndex, sourceSequenceIndex);

        List<Card> ISortHandManipulatorHost.GetPileByAddress(ContainerAddress address) =>
            _self.RequireCardLocationManager().GetPileByAddress(address);

        /// <summary>
        /// Manipulations that move cards go through the full validate, execute and submit path.
        /// </summary>
        Task<bool> ISortHandManipulatorHost.ProcessCompleteMove(Move move) => _self.ProcessCompleteMove(move);

        /// <summary>
        /// Seat, player count and target count come from the shared seat roster.
        /// </summary>
        int ISortHandManipulatorHost.playerIndex => _self._seats.MySeat;

        int ISortHandManipulatorHost.playerCount => _self._seats.PlayerCount;

        int ISortHandManipulatorHost.targetPlayerCount => _self._seats.TargetPlayerCount;

        int ISortHandManipulatorHost.GetPlayerSeat(string playerUid) => _self._seats.GetSeat(playerUid);

        /// <summary>
        /// The live label dictionary is exposed directly, without a copy.
        /// </summary>
        IReadOnlyDictionary<string, string> ISortHandManipulatorHost.LabelValues => _self._labels.Live;
    }
}
