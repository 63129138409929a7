/*
 * Runs a client game session around one rule engine built from plugins. Lobby callbacks arrive in
 * two ways. Table activations and board broadcasts are handled on the spot, while accepted
 * payloads, local actions and re-drives are queued on an unbounded channel. That channel is
 * drained one event at a time by a consumer that starts only after the first rule-engine restart
 * sets _initialized. Local moves go out through a single-permit send gate. A rejected move starts
 * a recovery ladder: first one immediate resubmit, then a stored intent that is re-driven after a
 * full-state resync rebuild, while a timed recovery latch holds other submits. BuildRuleEngine
 * must run before any member that calls RequireRuleEngine; members without that call return
 * defaults instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.client.Network;
using lanrovel.plugins.client;
using lanrovel.plugins.host;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CliCliHandler = lanrovel.client.FSM.CliCliHandler;
using EnterStateHandler = lanrovel.client.FSM.EnterStateHandler;
using PlayersChangedHandler = lanrovel.client.FSM.PlayersChangedHandler;

namespace lanrovel.lib.GameEngine
{
    /// <summary>
    /// One instance serves every facade interface. Most members are explicit implementations, so
    /// they are reachable only through an interface reference; the class itself casts to IGamePlay
    /// or IGameAuthoring to call its own members.
    /// </summary>
    internal sealed class GameEngineImpl : IGameEngine, IGameSession, IGameSetup, IGamePlay, IGameReadModel, IGameAuthoring, IGameStream, IAsyncDisposable, ISimulationHost
    {
        /// <summary>
        /// Static, so the count is shared by every instance. Interlocked increments keep concurrent
        /// builds numbered distinctly in the log; it has no other effect.
        /// </summary>
        private static int _buildRuleEngineCallCount = 0;

        /// <summary>
        /// Null until BuildRuleEngine assigns it and again after DisposeAsync. Read-model and input
        /// members return a default or do nothing while it is null. Members that call
        /// RequireRuleEngine throw instead.
        /// </summary>
        private IRuleEngine? _ruleEngineInternalAPI = null;
        /// <summary>
        /// Taken from the loaded plugin set at build time: true when at least one auto-complete
        /// plugin was prepared.
        /// </summary>
        private bool _hasAutoCompleteRules;
        bool IGameReadModel.HasAutoCompleteRules => _hasAutoCompleteRules;

        /// <summary>
        /// The three read-throughs below yield null before a rule engine exists.
        /// </summary>
        DateTime? IGameReadModel.ApplyingTurnTimestamp => _ruleEngineInternalAPI?.ApplyingTurnTimestamp;
        string? IGameReadModel.LastMoveRejectReason => _ruleEngineInternalAPI?.LastMoveRejectReason;
        string? IGameReadModel.ExplainMoveRejection(Move move) => _ruleEngineInternalAPI?.ExplainMoveRejection(move);

        /// <summary>
        /// Falls back to an empty JSON array, so callers can always parse the result.
        /// </summary>
        string IGameReadModel.GetAutoStartDiagnosticsJson()
            => _ruleEngineInternalAPI?.GetAutoStartDiagnosticsJson() ?? "[]";

        /// <summary>
        /// The seed used by the last PrepareGame in a restart, or the last SetGameSeed; it stays 0
        /// until either runs.
        /// </summary>
        private int _gameSeed = 0;
        int IGameReadModel.GameSeed => _gameSeed;

        private readonly lanrovel.client.FSM.ILobbyInGame _lobbyInGame;
        /// <summary>
        /// Sits between rule-engine updates and the registered surface. Its Quiet flag lets a
        /// rebuild suppress per-turn scene updates.
        /// </summary>
        private readonly SurfaceRelay _relay;
        private readonly ILogin _login;
        private readonly ILogger<GameEngineImpl> _logger;
        /// <summary>
        /// When true, RestartRuleEngineCore always shuffles with seed 0, ignoring both the table
        /// seed and any replay boundary seed.
        /// </summary>
        private readonly bool _isTestMode;
        private readonly IPluginHost _pluginHost;
        private readonly PluginSetLoader _pluginSetLoader;
        /// <summary>
        /// The effective pacing after replay mode is applied. _requestedPacingMs keeps what the
        /// caller asked for.
        /// </summary>
        private int _manipulationAnimationPacingMs;
        /// <summary>
        /// Static and shared across instances. PrepareSimulationAsync clears it, so only the first
        /// headless build after each prepare logs its timing split.
        /// </summary>
        private static bool _simBuildSplitLogged;
        /// <summary>
        /// Set only for a restart that begins while a divergence rebuild is pending or a recovery
        /// latch is live. RaiseRecoveryActivity reports this as latched, and the restart's finally
        /// block clears it.
        /// </summary>
        private bool _recoveryRebuildInProgress;

        // Largest turn payload the table runner accepts in one message.
        internal const int MaxTurnPayloadBytes = 57344;
        /// <summary>
        /// Compared with ErrorResponseException.Code. It separates a runner's size refusal, which
        /// is rebuilt from quietly, from other send failures, which are rethrown.
        /// </summary>
        internal const string MessageTooLargeCode = "MessageTooLarge";

        /// <summary>
        /// True only while TryCommutativeResubmit's recursive SendServerMove runs. During that call
        /// the recovery hold and the TurnSubmitted event are skipped, and no second path-1 attempt
        /// can start.
        /// </summary>
        private bool _path1Resubmitting;
        /// <summary>
        /// Set by BoardUpdated on a detected divergence and cleared after every successful
        /// RestartRuleEngineCore. While set, path 1 refuses to resubmit.
        /// </summary>
        private bool _divergencePendingRebuild;
        /// <summary>
        /// Counts consecutive diverged broadcasts and resets to 0 on a clean one. With the cap of
        /// 3, broadcasts one to three raise HistoryDivergenceDetected. The fourth only logs, and
        /// from then on ledger-backed sends are refused until a clean broadcast resets the count.
        /// </summary>
        private int _consecutiveDivergenceResyncs;
        private const int MaxConsecutiveDivergenceResyncs = 3;
        /// <summary>
        /// Set by MarkLobbySession. It lets BoardUpdated run with no rule engine, reporting only
        /// PlayfieldVersion markers.
        /// </summary>
        private bool _lobbySession;

        /// <summary>
        /// The confirmed-turn ledger. It is replaced wholesale on activation, rebuild and replay
        /// steps, and appended to by RecordAcceptedTurn and BoardUpdated. Its Count serves as the
        /// default next turn index and as the target the path-1 wait polls for.
        /// </summary>
        private List<Rule_Engine_GameTurn> _currentGameTurns = new();
        /// <summary>
        /// The highest turn index the server confirmed, either seeded from an activation or raised
        /// by accepted sends. -1 means none. A rejection can lower it to the server's expected
        /// index minus one.
        /// </summary>
        private int _lastAcceptedTurnIndex = -1;
        /// <summary>
        /// Unbounded, so lobby callback threads can TryWrite without blocking. Writes fail only
        /// after the writer is completed, by quit, RunAsync ending or disposal.
        /// RunEventConsumerAsync is its only reader.
        /// </summary>
        private readonly Channel<GameEngineEvent> _eventChannel = Channel.CreateUnbounded<GameEngineEvent>();
        private bool _playfieldAllowsHints = true;
        private bool _tableAllowsHints = true;
        /// <summary>
        /// A single permit, so at most one submit is between choosing its turn index and receiving
        /// the server's answer. SemaphoreSlim is not reentrant, which is why the gate is released
        /// before any resubmit or resync.
        /// </summary>
        private readonly SemaphoreSlim _sendMoveGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set inside RunEventConsumerAsync. The value flows into everything awaited from that
        /// loop, so path 1 can tell it runs on the loop and must not wait for broadcasts that only
        /// the same loop would process.
        /// </summary>
        private static readonly AsyncLocal<bool> _onEngineEventLoop = new AsyncLocal<bool>();

        // Quiet mode: while true, RestartRuleEngineCore routes rule-engine
        // updates into the inert relay sink and applies ONE catch-up
        // against the final state when the rebuild ends.
        public bool QuietReplayRebuild { get; set; } = false;

        // True while a rejected intent is retained for re-drive after the
        // next resync rebuild.
        internal bool HasPendingRejectedIntent => _pendingRejectedIntent.HasValue;

        // Recovery latch timeout expiry count — see HoldForRecoveryAsync.
        internal int RecoveryLatchTimeouts { get; private set; }

        // Rejection-recovery latch (see HoldForRecoveryAsync). Completed
        // when a recovery (resync rebuild or re-drive) finishes; null
        // while no recovery is pending.
        private TaskCompletionSource<bool>? _recoveryLatch;

        // How long held submits wait for a pending recovery before being
        // released anyway (avoids freezing the client on a dead resync
        // channel).
        internal TimeSpan RecoveryLatchTimeout { get; set; } = TimeSpan.FromSeconds(4);

        // Raised together with RecoveryLatchTimeout when a latch is raised;
        // the hold races latch against this deadline.
        private Task _recoveryLatchDeadline = Task.CompletedTask;

        /// <summary>
        /// Handed to TurnTimerClock when the clock is first created. A value assigned after that
        /// has no effect on the existing clock.
        /// </summary>
        internal TimeProvider Clock { get; set; } = TimeProvider.System;

        // Turn timer plane host. Timers are declared in game state
        // (REng_GetTurnTimers) and ended here by whichever client the
        // timer clock elects to run them; observers never run timers.
        private TurnTimerClock? _turnTimers;

        /// <summary>
        /// Created lazily and kept for the session; its callback for an ended timer is
        /// RunTurnTimerAsync.
        /// </summary>
        private TurnTimerClock TurnTimerClockOrCreate()
            => _turnTimers ??= new TurnTimerClock(Clock, RunTurnTimerAsync, _logger);
        /// <summary>
        /// The seat list used by the timer election. It is replaced on activation, on players
        /// changing and on entering a replay.
        /// </summary>
        private List<GamePlayer> _seatedPlayers = new();

        /// <summary>
        /// True when a seated player at that index has a different uid from this client. While
        /// _myPlayerUid is still null, every occupant of the index counts as another player.
        /// </summary>
        private bool SeatHeldByAnother(int seat)
            => _seatedPlayers.Any(p => p.Index == seat && p.Uid != _myPlayerUid);

        /// <summary>
        /// Defers the election to TurnTimerClock.RunsHereAfter, passing player order 0 and
        /// non-creator when identity is unknown. A null result means this client does not run the
        /// timer.
        /// </summary>
        private TimeSpan? TurnTimerRunsHereAfter(TurnTimer timer)
            => TurnTimerClock.RunsHereAfter(timer, _myPlayerOrder ?? 0, _isCreator ?? false, _isObserver, SeatHeldByAnother);

        /// <summary>
        /// Re-reads the timers the rules currently declare and hands them to the clock with the
        /// election function. It is called after rebuilds, player changes and board broadcasts, and
        /// does nothing before a rule engine exists.
        /// </summary>
        internal void RefreshTurnTimers()
        {
            var engine = _ruleEngineInternalAPI;
            if (engine is null) return;
            TurnTimerClockOrCreate().Refresh(engine.REng_GetTurnTimers(), TurnTimerRunsHereAfter);
        }

        /// <summary>
        /// The clock's callback for an ended timer. It re-validates the timer against the current
        /// rules and then authors the timer's manipulation as this client.
        /// </summary>
        private async Task RunTurnTimerAsync(TurnTimer ended)
        {
            var engine = _ruleEngineInternalAPI;
            if (engine is null) return;

            // Validate at fire time: the timer set may have been
            // recomputed during the wait, or the game may have ended.
            var timer = engine.REng_GetTurnTimers()
                .FirstOrDefault(t => t.Plugin == ended.Plugin && t.Key == ended.Key && t.EndsAt == ended.EndsAt);
            // A timer still declared but no longer elected here, for example because a seat
            // changed hands during the wait, is dropped silently.
            if (timer is not null && TurnTimerRunsHereAfter(timer) is null) return;

            if (timer is null)
            {
                _logger.LogDebug(
                    "[TurnTimers] {Plugin}'s timer {Key} ended, but the rules no longer declare it — nothing to run",
                    ended.Plugin, ended.Key);
                return;
            }

            // Run the timer's own manipulation with a fresh nonce.
            var ran = await ((IGamePlay)this).DoManipulation(TurnTimers.Command(timer, MyUid, Guid.NewGuid().ToString()));
            _logger.LogInformation(
                "[TurnTimers] {Plugin}'s timer {Key} ended after {Seconds} s: {Run} {Outcome}",
                timer.Plugin, timer.Key, timer.Seconds, timer.Run, ran ? "ran" : "was refused");
        }

        /// <summary>
        /// The rule-engine id and name of the last table that carried one. An activation whose
        /// table arrives with an empty id is filled in from these.
        /// </summary>
        private string _lastKnownRuleEngineId = "";
        private string _lastKnownRuleEngineName = "";

        /// <summary>
        /// The current table, replaced by activation, join, observe, open, create and replay.
        /// </summary>
        private ITableInfo? _curTable = null;
        ITableInfo? IGameSession.CurTable => _curTable;

        private List<GamePlayer>? _curPlayers = null;
        List<GamePlayer>? IGameSession.CurPlayers => _curPlayers;
        /// <summary>
        /// Identity fields, filled only by the first activation whose player list contains the
        /// login user. They stay null if that user is not seated.
        /// </summary>
        private int? _myPlayerOrder = null;
        private string? _myPlayerUid = null;
        /// <summary>
        /// Falls back to the login's user uid when no seat uid is known.
        /// </summary>
        private string MyUid => _myPlayerUid ?? _login.UserUid()!;
        private bool? _isCreator = null;
        /// <summary>
        /// Set by observing or entering a replay, and cleared by join, open-detached and create.
        /// While true, every outbound mutation is dropped or refused.
        /// </summary>
        private bool _isObserver = false;
        // True while the table being driven is a replay.
        private bool _isReplay = false;
        // Requested move animation pace; replays always run at 0.
        private int _requestedPacingMs = 0;

        /// <summary>
        /// The setter stores the request and the getter returns the effective value, so in replay
        /// mode setting 300 reads back as 0.
        /// </summary>
        public int ManipulationAnimationPacingMs
        {
            get => _manipulationAnimationPacingMs;
            set
            {
                _requestedPacingMs = value;
                ApplyPacing();
            }
        }

        /// <summary>
        /// Pushes the effective pacing into the rule engine if one exists. BuildRuleEngine copies
        /// the stored value itself for an engine built later.
        /// </summary>
        private void ApplyPacing()
        {
            _manipulationAnimationPacingMs = _isReplay ? 0 : _requestedPacingMs;
            var engine = _ruleEngineInternalAPI;
            if (engine is not null)
                engine.ManipulationAnimationPacingMs = _manipulationAnimationPacingMs;
        }
        /// <summary>
        /// Restores the requested pacing when a replay is left; outside a replay it does nothing.
        /// </summary>
        private void LeaveReplay()
        {
            // Lobby/session surfaces leave replay mode when joining,
            // creating or observing a table.
            if (!_isReplay) return;
            _isReplay = false;
            ApplyPacing();
        }

        /// <summary>
        /// Comes from the options. InitialRestartCommand exposes it with null mapped to an empty
        /// string.
        /// </summary>
        private readonly string _initialRestartCommand;

        /// <summary>
        /// Set at the end of a successful RestartRuleEngineCore. The event consumer polls it before
        /// it reads any event.
        /// </summary>
        private bool _initialized = false;

        // Set once the session's event intake has been closed.
        private volatile bool _eventIntakeClosed;

        string IGameSetup.InitialRestartCommand => _initialRestartCommand ?? "";

        /// <summary>
        /// Returns a copy, so callers cannot mutate the ledger through it.
        /// </summary>
        List<Rule_Engine_GameTurn> IGameReadModel.GetCurrentGameTurns() => _currentGameTurns.ToList();

        // Pending rejected intent: set by SendServerMove when a play is
        // rejected, consumed by the next rebuild (re-driven if it belongs
        // to the same table, otherwise cleared).
        private (string Payload, string Author, string TableUid)? _pendingRejectedIntent;

        // Re-drive re-entrancy guard: an intent re-drive is attempted at
        // most once.
        private bool _redriveInFlight = false;
        /// <summary>
        /// True from queueing a RedrivePendingIntentEvent until ProcessRedriveAsync finishes. While
        /// true, a rebuild completing does not lower the recovery latch.
        /// </summary>
        private bool _redriveQueued;

        /// <summary>
        /// Subscribes to the lobby at construction, so lobby callbacks may arrive before
        /// BuildRuleEngine. BoardUpdated and GameEnded throw in that window unless BoardUpdated is
        /// serving a lobby session.
        /// </summary>
        public GameEngineImpl(lanrovel.client.FSM.ILobbyInGame lobbyInGame, IPluginAssemblyLoader assemblyLoader, ILogin login, ILogger<GameEngineImpl> logger, IOptions<GameEngineOptions> options, IPluginHost pluginHost)
        {
            _lobbyInGame = lobbyInGame;
            _login = login;
            _logger = logger;
            _pluginHost = pluginHost;
            _pluginSetLoader = new PluginSetLoader(assemblyLoader, pluginHost, logger);
            _relay = new SurfaceRelay(logger);
            _initialRestartCommand = options.Value.InitCommand;
            _isTestMode = options.Value.IsTestMode;
            InitLobbyInGame();
        }

        private void InitLobbyInGame()
        {
            _lobbyInGame.TableActivation += TableActivation;
            _lobbyInGame.GameEnded += GameEnded;
            _lobbyInGame.EnterState += EnterState;
            _lobbyInGame.BoardUpdated += BoardUpdated;
            _lobbyInGame.CliCli += CliCli;
            _lobbyInGame.PlayersChanged += PlayersChanged;
            _lobbyInGame.AcceptPayload += AcceptPayload;
            // TableGone and TableSwapped are forwarded through lambdas that read the private event
            // field when raised, so subscribers added after construction still receive them.
            _lobbyInGame.TableGone += (reason, detail) => _tableGone?.Invoke(reason, detail);
            _lobbyInGame.TableSwapped += (previous, next, player) => _tableSwapped?.Invoke(previous, next, player);
        }

        /// <summary>
        /// Nullable analysis treats _ruleEngineInternalAPI as non-null after a normal return, which
        /// is why callers dereference it without checks.
        /// </summary>
        [MemberNotNull(nameof(_ruleEngineInternalAPI))]
        private void RequireRuleEngine()
        {
            if (_ruleEngineInternalAPI is null)
                throw new InvalidOperationException("Rule engine not built — BuildRuleEngine must run before this operation");
        }

        /// <summary>
        /// Loads the plugin set, then creates the engine with a DirectRuleEngineUpdates sink that
        /// routes rule-engine updates back through this instance and the relay. Afterwards it
        /// copies the current pacing and hint flags into the new engine. A second call replaces the
        /// field with a fresh engine.
        /// </summary>
        async Task IGameSetup.BuildRuleEngine(List<PluginResource> plugins, Dictionary<string, object> gameOptions, IProgress<PluginLoadProgress> progress)
        {
            var callNum = Interlocked.Increment(ref _buildRuleEngineCallCount);
            _logger.LogInformation("BuildRuleEngine entry #{CallNum} with {Count} plugins — stack:\n{Stack}",
                callNum, plugins.Count, Environment.StackTrace);
            var totalSw = Stopwatch.StartNew();
            // The progress reporter receives plugin-load progress; the engine itself is created
            // only after every plugin is prepared.
            var prepared = await _pluginSetLoader.LoadAsync(plugins, progress);
            _hasAutoCompleteRules = prepared.AutoCompletes.Count > 0;
            _ruleEngineInternalAPI = RuleEngineFactory.Create(prepared.ToOptions(new DirectSystemUtils(_logger), new DirectRuleEngineUpdates(this, _relay)));
            _ruleEngineInternalAPI.ManipulationAnimationPacingMs = _manipulationAnimationPacingMs;
            ApplyHintRule();
            _logger.LogInformation("BuildRuleEngine done in {TotalMs} ms ({Input} input plugins)",
                totalSw.ElapsedMilliseconds, plugins.Count);
        }

        bool IGameAuthoring.PlayfieldAllowsHints
        {
            get => _playfieldAllowsHints;
            set
            {
                _playfieldAllowsHints = value;
                ApplyHintRule();
            }
        }

        bool IGameAuthoring.TableAllowsHints => _tableAllowsHints;

        private void ApplyHintRule()
        {
            if (_ruleEngineInternalAPI is null) return;
            _ruleEngineInternalAPI.HintsAllowedByPlayfield = _playfieldAllowsHints;
            _ruleEngineInternalAPI.HintsAllowedByTable = _tableAllowsHints;
        }

        /// <summary>
        /// Clears the static timing-log flag so the next headless build logs its split. Loading
        /// here reports no progress.
        /// </summary>
        public async Task<PreparedSimulation> PrepareSimulationAsync(List<PluginResource> plugins)
        {
            _simBuildSplitLogged = false;
            return await _pluginSetLoader.LoadAsync(plugins, null);
        }

        /// <summary>
        /// Simulation engines run the opening manipulations; replay engines skip them and are
        /// marked IsReplay.
        /// </summary>
        public Task<SimulationEngine> BuildSimulationEngineAsync(PreparedSimulation prepared, List<DorrovanComponentInfo> components, List<DeckInfo> decks, int seed, List<Rule_Engine_Player> players)
            => BuildHeadlessEngineAsync(prepared, components, decks, seed, players, runOpening: true);

        public Task<SimulationEngine> BuildReplayEngineAsync(PreparedSimulation prepared, List<DorrovanComponentInfo> components, List<DeckInfo> decks, int seed, List<Rule_Engine_Player> players)
            => BuildHeadlessEngineAsync(prepared, components, decks, seed, players, runOpening: false);

        /// <summary>
        /// Builds a separate engine per call with its own HeadlessSimulationUpdates sink. Headless
        /// games never touch the relay, the events or _ruleEngineInternalAPI. The first player's
        /// uid acts as the local player, or "sim" when the list is empty.
        /// </summary>
        private async Task<SimulationEngine> BuildHeadlessEngineAsync(PreparedSimulation prepared, List<DorrovanComponentInfo> components, List<DeckInfo> decks, int seed, List<Rule_Engine_Player> players, bool runOpening)
        {
            var swCtor = Stopwatch.StartNew();
            var sink = new HeadlessSimulationUpdates(components, decks, seed);
            var ruleEngine = RuleEngineFactory.Create(prepared.ToOptions(new DirectSystemUtils(_logger), sink));
            swCtor.Stop();

            var swInit = Stopwatch.StartNew();
            var myPlayerUid = players.Count > 0 ? players[0].PlayerUid : "sim";
            PrepareGame(ruleEngine, myPlayerUid, players, "", seed);
            swInit.Stop();

            var swDeal = Stopwatch.StartNew();
            if (runOpening)
                await ruleEngine.REng_GameState_RunAutoStartManipulations();
            SettleGame(ruleEngine);
            swDeal.Stop();

            if (!_simBuildSplitLogged)
            {
                _simBuildSplitLogged = true;
                _logger.LogDebug(
                    "[Simulation] build split (game 1): ctor+sink={CtorMs} ms, start={InitMs} ms, opening+settle={DealMs} ms",
                    swCtor.ElapsedMilliseconds, swInit.ElapsedMilliseconds, swDeal.ElapsedMilliseconds);
            }
            return new SimulationEngine(ruleEngine, sink) { IsReplay = !runOpening };
        }

        /// <summary>
        /// Order is Initialize, Shuffle with the seed, then Distribute. The step variable names
        /// which of the last two failed in the critical log before the exception is rethrown.
        /// Initialize failures propagate without that log.
        /// </summary>
        private void PrepareGame(IRuleEngine engine, string myPlayerUid, List<Rule_Engine_Player> players, string initialCommand, int seed)
        {
            engine.REng_GameState_Initialize(myPlayerUid, players, initialCommand);
            var step = "Shuffle";
            try
            {
                engine.REng_GameState_Shuffle(seed);
                step = "Distribute";
                engine.REng_GameState_Distribute();
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Game start {Step} failed (seed: {Seed}, player: {Player})", step, seed, myPlayerUid);
                throw;
            }
        }

        /// <summary>
        /// AutoPlay runs before UpdateConstraints, and any failure is logged as critical and
        /// rethrown to the caller.
        /// </summary>
        private void SettleGame(IRuleEngine engine)
        {
            try
            {
                _logger.LogDebug("GameEngine: About to call AutoPlay()");
                engine.REng_Core_AutoPlay();
                _logger.LogDebug("GameEngine: AutoPlay() completed, about to call UpdateConstraints()");
                engine.REng_Core_UpdateConstraints();
                _logger.LogDebug("GameEngine: UpdateConstraints() completed");
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "GameEngine: Exception in AutoPlay/UpdateConstraints");
                throw;
            }
        }

        /// <summary>
        /// Only one surface is kept; registering another replaces the previous one, and disposal
        /// clears it.
        /// </summary>
        void IGameStream.RegisterSurface(IGameSurface surface)
        {
            _relay.Surface = surface;
        }

        /// <summary>
        /// Private backing delegates for the explicit interface events, kept as fields so
        /// DisposeAsync can drop every subscriber at once.
        /// </summary>
        private event TableActivationHandler? _tableActivation;
        private event GameEndedHandler? _gameEnded;
        private event ShowPlayersHandler? _showPlayers;
        private event EnterStateHandler? _enterState;
        private event ItIsYourTurnHandler? _itIsYourTurn;
        private event CliCliHandler? _clicli;
        private event PlayersChangedHandler? _playersChanged;
        private event GameTurnsUpdatedHandler? _gameTurnsUpdated;
        private event GameActionAcceptedHandler? _gameActionAccepted;
        private event TurnSubmittedHandler? _turnSubmitted;
        private event GameStateUpdatedHandler? _gameStateUpdated;
        private event GameTurnsUpdatedHandler? _gameResetDetected;
        private event PlayfieldVersionDetectedHandler? _playfieldVersionDetected;
        private event GameTurnsUpdatedHandler? _historyDivergenceDetected;
        private event RecoveryActivityHandler? _recoveryActivityChanged;
        private event TableGoneDetectedHandler? _tableGone;
        private event TableSwapDetectedHandler? _tableSwapped;
        private event SwitchTableDetectedHandler? _switchTableDetected;

        event TableActivationHandler IGameSession.TableActivation { add => _tableActivation += value; remove => _tableActivation -= value; }
        event GameEndedHandler IGameSession.GameEnded { add => _gameEnded += value; remove => _gameEnded -= value; }
        event ShowPlayersHandler IGameSession.ShowPlayers { add => _showPlayers += value; remove => _showPlayers -= value; }
        event EnterStateHandler IGameSession.EnterState { add => _enterState += value; remove => _enterState -= value; }
        event ItIsYourTurnHandler IGameStream.ItIsYourTurn { add => _itIsYourTurn += value; remove => _itIsYourTurn -= value; }
        event GameTurnsUpdatedHandler IGameStream.GameTurnsUpdated { add => _gameTurnsUpdated += value; remove => _gameTurnsUpdated -= value; }
        event CliCliHandler IGameSession.CliCli { add => _clicli += value; remove => _clicli -= value; }
        event PlayersChangedHandler IGameSession.PlayersChanged { add => _playersChanged += value; remove => _playersChanged -= value; }
        event GameActionAcceptedHandler IGameStream.GameActionAccepted { add => _gameActionAccepted += value; remove => _gameActionAccepted -= value; }
        event TurnSubmittedHandler IGameStream.TurnSubmitted { add => _turnSubmitted += value; remove => _turnSubmitted -= value; }
        event GameStateUpdatedHandler IGameStream.GameStateUpdated { add => _gameStateUpdated += value; remove => _gameStateUpdated -= value; }
        event GameTurnsUpdatedHandler IGameStream.GameResetDetected { add => _gameResetDetected += value; remove => _gameResetDetected -= value; }
        event PlayfieldVersionDetectedHandler IGameStream.PlayfieldVersionDetected { add => _playfieldVersionDetected += value; remove => _playfieldVersionDetected -= value; }
        event GameTurnsUpdatedHandler IGameStream.HistoryDivergenceDetected { add => _historyDivergenceDetected += value; remove => _historyDivergenceDetected -= value; }
        event RecoveryActivityHandler IGameStream.RecoveryActivityChanged { add => _recoveryActivityChanged += value; remove => _recoveryActivityChanged -= value; }
        event TableGoneDetectedHandler IGameSession.TableGone { add => _tableGone += value; remove => _tableGone -= value; }
        event TableSwapDetectedHandler IGameSession.TableSwapped { add => _tableSwapped += value; remove => _tableSwapped -= value; }
        event SwitchTableDetectedHandler IGameStream.SwitchTableDetected { add => _switchTableDetected += value; remove => _switchTableDetected -= value; }

        /// <summary>
        /// Reports latched as true while a recovery rebuild is in progress or a recovery latch is
        /// still incomplete. A throwing subscriber is logged and ignored so the recovery path
        /// continues.
        /// </summary>
        private void RaiseRecoveryActivity(string phase, string detail)
        {
            if (_recoveryActivityChanged is null) return;
            var latched = _recoveryRebuildInProgress
                || (_recoveryLatch is { } latch && !latch.Task.IsCompleted);
            try { _recoveryActivityChanged(latched, phase, detail); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[RecoveryInstr] a RecoveryActivityChanged subscriber threw — ignored (phase {Phase})", phase);
            }
        }

        private void LogObserverRefusal(string what)
        {
            _logger.LogWarning("OBSERVER: refused {What} — this client joined as an observer and cannot mutate game state.", what);
        }

        /// <summary>
        /// Serializes the move as the current uid and sends it through SendServerMoveOrThrow. An
        /// observer's send is dropped with a log, and a server rejection that survives recovery
        /// throws.
        /// </summary>
        private async Task SendAuthoredMove(object move)
            => await SendServerMoveOrThrow(new REStandaloneTurn(JsonConvert.SerializeObject(move), MyUid));

        async Task IGameAuthoring.SendGameReset(int seed, string mode)
        {
            // A null mode becomes "new". MoveType is set through the base class before
            // serialization.
            var move = new GameResetMove { Seed = seed, Mode = mode ?? "new" };
            ((MoveBase)move).MoveType = MoveTypes.GameReset;
            await SendAuthoredMove(move);
        }

        async Task IGameAuthoring.SendPlayfieldVersion(int catalogVersion, string playfieldEnvelopeId, string fingerprint, int seed, string mode)
            => await ((IGameAuthoring)this).SendPlayfieldVersion(catalogVersion, playfieldEnvelopeId, fingerprint, seed, mode, hints: true);

        /// <summary>
        /// Hints is sent as null when allowed and as false only when refused. BoardUpdated reacts
        /// only to an explicit false. An empty or null mode becomes "reset".
        /// </summary>
        async Task IGameAuthoring.SendPlayfieldVersion(int catalogVersion, string playfieldEnvelopeId, string fingerprint, int seed, string mode, bool hints)
        {
            var move = new PlayfieldVersionMove
            {
                CatalogVersion = catalogVersion,
                PlayfieldEnvelopeId = playfieldEnvelopeId ?? "",
                Fingerprint = fingerprint ?? "",
                Seed = seed,
                Mode = string.IsNullOrEmpty(mode) ? "reset" : mode,
                Hints = hints ? null : false
            };
            ((MoveBase)move).MoveType = MoveTypes.PlayfieldVersion;
            await SendServerMoveOrThrow(new REStandaloneTurn(ReplayMarkers.SerializePlayfieldVersion(move), MyUid));
        }

        async Task IGameAuthoring.SendSwitchTable(string newTableUid)
        {
            var move = new SwitchTableMove { NewTableUid = newTableUid ?? "" };
            ((MoveBase)move).MoveType = MoveTypes.SwitchTable;
            await SendAuthoredMove(move);
        }

        async Task<string> IGameSession.GetTableStatus(string tableUid)
            => await _lobbyInGame.GetTableStatus(tableUid);

        async Task<(string TableUid, string Ticket)> IGameSession.CreateDetachedTable(ITableInfo table)
            => await _lobbyInGame.CreateDetachedTable(table);

        // Score reports only make sense for a played seat — observers
        // must not feed a ranking table.
        async Task IGameSession.SendTableScore(List<GameScore> scores)
        {
            if (_isObserver) return;
            await _lobbyInGame.SendTableScore(scores);
        }

        async Task<(string TableUid, string Ticket)> IGameSession.CreateNextTable(string previousTableUid, ITableInfo table)
            => await _lobbyInGame.CreateNextTable(previousTableUid, table);

        async Task IGameSession.SendTableSwap(string ticket)
            => await _lobbyInGame.SendTableSwap(ticket);

        async Task IGamePlay.SendWidgetOp(string widgetId, string op, string paramsJson, long clientTimestamp)
            => await SendAuthoredMove(new WidgetOpMove
            {
                WidgetId = widgetId,
                Op = op,
                Params = paramsJson ?? "",
                ClientTimestamp = clientTimestamp
            });

        void IGameSetup.Initialize(string playerUid, List<Rule_Engine_Player>? players, string? initialRestartCommand)
        {
            RequireRuleEngine();
            _ruleEngineInternalAPI.REng_GameState_Initialize(playerUid, players, initialRestartCommand);
        }

        /// <summary>
        /// Input entry points do nothing, or return false, before BuildRuleEngine. Drag and
        /// Initialize are the exceptions: they throw.
        /// </summary>
        async Task IGamePlay.Click(Move move)
        {
            if (_ruleEngineInternalAPI is not null)
                await _ruleEngineInternalAPI.REng_Input_Click(move);
        }

        async Task<bool> IGamePlay.DoubleClick(Move move)
        {
            return _ruleEngineInternalAPI is not null
                ? await _ruleEngineInternalAPI.REng_Input_DoubleClick(move)
                : false;
        }

        DragResultV2 IGamePlay.Drag(List<Card> cards, CardLocation source)
        {
            RequireRuleEngine();
            return _ruleEngineInternalAPI.REng_Input_Drag(cards, source);
        }

        /// <summary>
        /// Returns the default AutoplayAction when no engine exists.
        /// </summary>
        AutoplayAction IGameReadModel.RequestAutoplayAction(int playerSite)
            => _ruleEngineInternalAPI?.RequestAutoplayAction(playerSite) ?? default;

        IReadOnlyList<AutoplayAction> IGameReadModel.RequestAutoplayCandidates(int playerSite)
            => _ruleEngineInternalAPI?.RequestAutoplayCandidates(playerSite) ?? Array.Empty<AutoplayAction>();

        void IGamePlay.ButtonClick(int containerIndex, int groupIndex, int sequenceIndex)
        {
            // Starts the engine's button handling without awaiting it, so its completion and
            // failures are not observed here; ButtonClickAsync awaits the same call.
            _ruleEngineInternalAPI?.REng_Input_ButtonClick(containerIndex, groupIndex, sequenceIndex);
        }

        async Task IGamePlay.ButtonClickAsync(int containerIndex, int groupIndex, int sequenceIndex)
        {
            if (_ruleEngineInternalAPI is not null)
                await _ruleEngineInternalAPI.REng_Input_ButtonClick(containerIndex, groupIndex, sequenceIndex);
        }

        async Task<bool> IGamePlay.HintAsync(int seat, int direction)
            => _ruleEngineInternalAPI is not null
               && await _ruleEngineInternalAPI.REng_Input_Hint(seat, direction);

        async Task IGamePlay.DialogResultAsync(string dialogId, Dictionary<string, string> selections)
        {
            if (_ruleEngineInternalAPI is not null)
                await _ruleEngineInternalAPI.REng_Input_DialogResult(dialogId, selections);
        }

        void IGamePlay.SetLabelValue(int containerIndex, int groupIndex, int sequenceIndex, string text)
        {
            _ruleEngineInternalAPI?.REng_Input_SetLabelValue(containerIndex, groupIndex, sequenceIndex, text);
        }

        /// <summary>
        /// Lobby callback carrying a full table snapshot. It fixes up the rule-engine id, resolves
        /// this client's seat on first use, seeds the ledger, then awaits the registered activation
        /// handler. That handler performs the restart.
        /// </summary>
        private async Task TableActivation(ITableInfo table, List<IValidTurn> gameTurns, List<GamePlayer> players)
        {
            // this is here to handle the problem case where the table info does not have the RuleEngineId set
            // Which we know happens for tables created through the createtable API but without Autoplay
            if(table is not null)
            {
                // A table with an id refreshes the remembered id. A table without one is patched
                // from the remembered id, but only when it is a concrete TableInfo.
                if(!string.IsNullOrEmpty(table.RuleEngineId) )
                {
                    _lastKnownRuleEngineId = table.RuleEngineId;
                    _lastKnownRuleEngineName = table.RuleEngineName;
                }
                else if (!string.IsNullOrEmpty(_lastKnownRuleEngineId))
                {
                    // Set the rule engine ID to the last known value so the table type can be properly determined throughout the client
                    if (table is TableInfo concreteTable)
                    {
                        concreteTable.RuleEngineId = _lastKnownRuleEngineId;
                        if (string.IsNullOrEmpty(concreteTable.RuleEngineName))
                        {
                            concreteTable.RuleEngineName = _lastKnownRuleEngineName;
                        }
                        _logger.LogWarning(
                            "TableActivation received empty RuleEngineId; using last known RuleEngineId '{RuleEngineId}'",
                            _lastKnownRuleEngineId);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "TableActivation received empty RuleEngineId; unable to update table type '{TableType}'",
                            table.GetType().FullName);
                    }
                }
            }

            _curTable = table;
            _curPlayers = players;
            _seatedPlayers = players ?? new();
            // Identity is resolved only once, on the first activation that lists the login user.
            // Later activations keep the original seat even if the player list changes.
            if (_myPlayerOrder == null)
            {
                foreach (GamePlayer p in _curPlayers)
                {
                    if (p.UserUid == _login.UserUid())
                    {
                        _myPlayerOrder = p.Index;
                        _myPlayerUid = p.Uid;
                        _isCreator = (p.JoinedAs == "creator");
                    }
                }
            }
            // Seed the confirmed-turn ledger before anything async.
            _lastAcceptedTurnIndex = gameTurns.Count - 1;
            // Cache the ordered turn list now so IGameReadModel.GetCurrentGameTurns()
            // has a snapshot ready immediately (used by LogPanel for both live and
            // replay modes).
            try
            {
                 // A conversion failure leaves an empty snapshot and the activation continues.
                 _currentGameTurns = ServerToRules.Turns(gameTurns);
            }
            catch (Exception ex)
            {
                _currentGameTurns = new List<Rule_Engine_GameTurn>();
                _logger.LogWarning(ex, "TableActivation: failed to cache gameTurns for LogPanel");
            }

            try
            {
                // Invoke the registered table activation handler (the Restart callback) 
                // which will construct the rule engine and apply all gameTurns.
                await (_tableActivation?.Invoke(gameTurns) ?? Task.CompletedTask);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(
                    ex,
                    "In GameEngine TableActivation _tableActivation?.Invoke player: {Username}",
                    _login.Username());
                throw;
            }
            finally
            {
                // The latch is offered for lowering even if the restart threw; it stays up only
                // while a re-drive is still owed.
                OnRecoveryRebuildComplete();
            }
        }

        void IGameSetup.RestartRuleEngine(string? loadedProjectCommand)
        {
            ((IGameSetup)this).RestartRuleEngine(loadedProjectCommand, null);
        }

        void IGameSetup.RestartRuleEngine(string? loadedProjectCommand, List<IValidTurn>? backlogTurns)
        {
            // Null entries are dropped and turns are sorted by TurnIndex. Quiet replay is always
            // requested, but it takes effect only when QuietReplayRebuild is also true.
            var orderedTurns = (backlogTurns is null || backlogTurns.Count == 0)
                ? new List<Rule_Engine_GameTurn>()
                : ServerToRules.Turns(backlogTurns.Where(t => t is not null).OrderBy(t => t.TurnIndex).ToList());
            RestartRuleEngineCore(loadedProjectCommand, orderedTurns, quietReplay: true);
        }

        void IGameSetup.RestartRuleEngineFromTurns(string? loadedProjectCommand, List<Rule_Engine_GameTurn> turns, bool quietReplay)
        {
            var orderedTurns = (turns ?? new List<Rule_Engine_GameTurn>())
                .Where(t => t is not null).OrderBy(t => t.TurnIndex).ToList();
            RestartRuleEngineCore(loadedProjectCommand, orderedTurns, quietReplay);
        }

        /// <summary>
        /// Works only in replay mode. ReplayStep.Forward receives the full ordered list plus the
        /// number of turns already applied, so the new list must extend the current ledger. Only an
        /// Applied step replaces the ledger and raises GameTurnsUpdated.
        /// </summary>
        bool IGameSetup.ApplyReplayTurns(List<Rule_Engine_GameTurn> turns)
        {
            RequireRuleEngine();
            if (!_isReplay) return false;
            var ordered = (turns ?? new List<Rule_Engine_GameTurn>())
                .Where(t => t is not null).OrderBy(t => t.TurnIndex).ToList();
            // A rejected append must leave _currentGameTurns untouched.
            if (ReplayStep.Forward(_ruleEngineInternalAPI, ordered, _currentGameTurns.Count) != StoredTurnStep.Applied)
                return false;
            _currentGameTurns = ordered;
            _gameTurnsUpdated?.Invoke(_currentGameTurns);
            return true;
        }

        /// <summary>
        /// Rebuilds the current game on the existing engine. It prepares players and seed, shuffles
        /// and deals, replays the backlog once, settles, then handles the parked intent, the latch,
        /// the timers and the turn prompt. _initialized becomes true only when the rebuild
        /// completes.
        /// </summary>
        private void RestartRuleEngineCore(string? loadedProjectCommand, List<Rule_Engine_GameTurn> orderedTurns, bool quietReplay)
        {
            RequireRuleEngine();
            // Only rebuilds that start during a recovery, meaning a pending divergence or a live
            // latch, are flagged and reported as recovery activity.
            if (_divergencePendingRebuild || _recoveryLatch is { Task.IsCompleted: false })
            {
                _recoveryRebuildInProgress = true;
                RaiseRecoveryActivity("replay-rebuild-started", $"turns={orderedTurns.Count} quiet={quietReplay}");
            }
            var rulePlayers = _curPlayers is not null ? ServerToRules.Players(_curPlayers) : new List<Rule_Engine_Player>();
            int targetPlayerCount = rulePlayers.Count;

            // Check if playfield specifies a minimum player count (e.g., 4-player playfields need 4 players total)
            if (_curTable?.GameOptions?.TryGetValue("PlayfieldNumberOfPlayers", out var playfieldPlayers) == true)
            {
                try
                {
                    targetPlayerCount = Convert.ToInt32(playfieldPlayers);
                    _logger.LogInformation(
                        "RestartRuleEngine: PlayfieldNumberOfPlayers={TargetPlayerCount} from GameOptions, actual players={ActualCount}",
                        targetPlayerCount, rulePlayers.Count);
                }
                catch
                {
                    _logger.LogWarning(
                        "RestartRuleEngine: Failed to parse PlayfieldNumberOfPlayers from GameOptions, using actual player count {Count}",
                        rulePlayers.Count);
                }
            }

            // If we need more players than actual, add placeholders to maintain 1-based indexing
            // This ensures the playfield (which expects 4 players for 4-player games) gets the right count
            if (targetPlayerCount > rulePlayers.Count)
            {
                int actualCount = rulePlayers.Count;
                for (int i = actualCount; i < targetPlayerCount; i++)
                {
                    var placeholderPlayer = new Rule_Engine_Player(i + 1, $"Player-{i + 1}", $"placeholder-player-{i + 1}");
                    rulePlayers.Add(placeholderPlayer);
                }
                _logger.LogInformation(
                    "RestartRuleEngine: Padded players list from {ActualCount} to {TargetCount} with placeholder players",
                    actualCount, targetPlayerCount);
            }

            // Stays 0 unless the ledger is rebuilt from a backlog. It is the turn index later
            // passed to SendItsYourTurnIfItIs.
            int nextTurnIndex = 0;

            // Enter quiet replay mode: scene updates are deferred to one
            // sync at the end.
            _relay.Quiet = quietReplay && QuietReplayRebuild && orderedTurns.Count > 0;
            if (_relay.Quiet)
            {
                _logger.LogInformation(
                    "RestartRuleEngine: QUIET replay rebuild — {TurnCount} turns, scene updates deferred to one final sync",
                    orderedTurns.Count);
            }

            try
            {
                // Locate the LAST replay boundary: a "new game" marker
                // (GameReset) or a "playfield changed" boundary
                // (PlayfieldVersion). Turns at or before it are recorded
                // against the previous game or definition.
                var (resetBoundaryPos, resetEpoch, pfVersion) = ReplayMarkers.FindLastReplayBoundary(orderedTurns);

                // Hints are allowed on a table unless its recorded history
                // or its table options deny them.
                _tableAllowsHints = ReplayMarkers.TableAllowsHints(orderedTurns)
                                 && ReplayMarkers.TableOptionsAllowHints(_curTable?.GameOptions);
                ApplyHintRule();

                if (pfVersion is not null)
                {
                    _logger.LogInformation(
                        "Replay boundary is a PLAYFIELD VERSION marker at position {Pos} (playfield '{Env}' at catalog version {Ver}) — turns at-or-before it were recorded against the previous definition",
                        resetBoundaryPos, pfVersion.PlayfieldEnvelopeId, pfVersion.CatalogVersion);
                }

                ulong tableSeed = _curTable?.Seed ?? 0UL;
                // Test mode forces 0. Otherwise the last boundary's seed wins, and the table seed
                // is used only when there is none, cast from ulong to int.
                int seedToUse = _isTestMode ? 0 : (resetEpoch ?? (int)tableSeed);
                _logger.LogInformation(
                    "GameEngine TableActivation Shuffle - Using seed: {SeedToUse} (TestMode: {IsTestMode}, TableSeed: {TableSeed}, BoundarySeed: {BoundarySeed})",
                    seedToUse, _isTestMode, tableSeed, resetEpoch);
                // "N/A" stands in as the local uid when no seat was resolved, for example for an
                // observer.
                PrepareGame(_ruleEngineInternalAPI!, _myPlayerUid ?? "N/A", rulePlayers, loadedProjectCommand ?? "", seedToUse);
                _gameSeed = seedToUse;

                // A turn-less activation is a game from the start; a
                // backlog ending at a boundary starts fresh after it.
                bool freshStart = orderedTurns.Count == 0;
                bool boundaryStart = resetBoundaryPos >= 0 && resetBoundaryPos == orderedTurns.Count - 1;
                bool ledgerRebuilt = false;
                var ruleEngineApi = _ruleEngineInternalAPI!;
                // Runs at most once per restart and does nothing for an empty backlog. It resets
                // the engine's turn history and replaces the ledger before applying turns.
                Action rebuildLedger = () =>
                {
                    if (ledgerRebuilt || orderedTurns.Count == 0) return;
                    ledgerRebuilt = true;
                    try
                    {
                        ruleEngineApi.ResetTurnHistory();
                        bool hasActionRules = ruleEngineApi.HasActionRules();
                        _logger.LogInformation(
                            "RestartRuleEngine: applying TableActivation backlog turns count={TurnCount} hasActionRules={HasActionRules} lastResetPos={LastResetPos} player={Username}",
                            orderedTurns.Count, hasActionRules, resetBoundaryPos, _login.Username());
                        var lastTurn = orderedTurns.LastOrDefault(t => t is not null);
                        // For example, a last turn with index 9 sets the next prompt index to 10.
                        if (lastTurn is not null) nextTurnIndex = lastTurn.TurnIndex + 1;
                        _currentGameTurns = orderedTurns;
                        _gameTurnsUpdated?.Invoke(_currentGameTurns);
                        // One ServerTableUpdate carrying the whole backlog
                        // from the boundary.
                        ruleEngineApi.ServerTableUpdate(_currentGameTurns, resetBoundaryPos + 1);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogCritical(ex,
                            "RestartRuleEngine: ledger rebuild from backlog FAILED (count={TurnCount} lastResetPos={LastResetPos}) — restart aborts; at a reset boundary the creator's AutoStart deal never fires",
                            orderedTurns.Count, resetBoundaryPos);
                        throw;
                    }
                };
                // Only an observer's fresh start clears the history and the ledger. A
                // participant's fresh start keeps _currentGameTurns as it was.
                if (freshStart && _isObserver)
                {
                    ruleEngineApi.ResetTurnHistory();
                    _currentGameTurns = new List<Rule_Engine_GameTurn>();
                }
                if (boundaryStart) rebuildLedger();    // a backlog ENDING at the boundary has no turn past it to trigger the rest

                // Deal ONLY at a game start (fresh table or reset boundary),
                // and only on the creator.
                if ((freshStart || boundaryStart) && _isCreator == true)
                    _ruleEngineInternalAPI!.REng_GameState_RunAutoStartManipulations()
                        .ContinueWith(t => {
                            if (t.IsFaulted)
                                _logger.LogCritical(t.Exception!, "[AutoStart] RunAutoStartManipulations threw");
                        }, TaskScheduler.Default);

                // Settle the game in headless updates.
                SettleGame(_ruleEngineInternalAPI!);

                // A no-op if the boundary branch already rebuilt the ledger or the backlog is
                // empty.
                rebuildLedger();
            }
            finally
            {
                // Quiet mode is always switched off, even when the rebuild throws. The single
                // catch-up sync runs only if the engine returns a state.
                if (_relay.Quiet)
                {
                    _relay.Quiet = false;
                    // One catch-up against the final world state.
                    var finalState = _ruleEngineInternalAPI!.REng_GetState();
                    if (finalState is not null)
                        _relay.SyncGameState(finalState);
                }
                if (_recoveryRebuildInProgress)
                {
                    _recoveryRebuildInProgress = false;
                    RaiseRecoveryActivity("replay-rebuild-finished", $"turns={orderedTurns.Count}");
                }
            }

            // A divergence rebuild has converged.
            _divergencePendingRebuild = false;

            // The parked intent is cleared on every rebuild; it is re-driven
            // only after a quiet full rebuild of its own table.
            if (_pendingRejectedIntent is not null)
            {
                // The intent is cleared before the decision. It is re-driven only when the caller
                // requested quiet replay, the backlog is not empty, and the table uid matches. The
                // request for quiet replay counts here even when QuietReplayRebuild is off.
                var (intentPayload, intentAuthor, intentTableUid) = _pendingRejectedIntent.Value;
                _pendingRejectedIntent = null;
                bool sameTable = intentTableUid == (_curTable?.Uid ?? "");
                if (quietReplay && orderedTurns.Count > 0 && sameTable)
                {
                    _logger.LogInformation("[Redrive] rebuild complete — queueing the pending intent for re-drive");
                    _redriveQueued = true;
                    // TryWrite fails only on a completed channel, for example after quit or
                    // disposal. The queued flag is then reset so the latch is not held for a
                    // re-drive that will never run.
                    if (!_eventChannel.Writer.TryWrite(new RedrivePendingIntentEvent(intentPayload, intentAuthor)))
                    {
                        _redriveQueued = false;
                        _logger.LogWarning("[Redrive] event channel refused the re-drive — intent dropped");
                    }
                }
                else
                    _logger.LogInformation(
                        "[Redrive] intent cleared without re-drive — rebuild is a {Kind}, the intent's world is gone",
                        !sameTable ? "different table" : orderedTurns.Count == 0 ? "fresh start" : "reset/fresh-deal");
            }

            // Lowers the latch unless the re-drive just queued is still owed.
            OnRecoveryRebuildComplete();

            RefreshTurnTimers();

            _initialized = true;

            // Throws when no player, local or not, has any legal action. By then the state has
            // been rebuilt and _initialized is already true.
            if (!SendItsYourTurnIfItIs(nextTurnIndex))
            {
                throw new Exception("No legal moves after RestartRuleEngine");
            }
        }

        /// <summary>
        /// Throws before a rule engine exists, even when no GameEnded subscriber is registered.
        /// </summary>
        private async Task GameEnded(ITableInfo table)
        {
            RequireRuleEngine();
            if (_gameEnded != null)
            {
                await _gameEnded();
            }
        }

        /// <summary>
        /// Order matters here: subscribers see the before and after lists first, then the seat list
        /// used by timers is replaced and timers are refreshed. After that ShowPlayers fires and
        /// the engine's player list is updated. An empty after list leaves the engine untouched.
        /// </summary>
        private void PlayersChanged(List<GamePlayer> before, List<GamePlayer> after)
        {
            _logger.LogInformation(
                "MAPPING_DEBUG GameEngineImpl PlayersChanged - Before: {BeforeCount} players, After: {AfterCount} players. Invoking events.",
                before.Count, after.Count);

            _playersChanged?.Invoke(before, after);
            _seatedPlayers = after;
            RefreshTurnTimers();

            if (_curTable != null)
            {
                _logger.LogInformation(
                    "MAPPING_DEBUG GameEngineImpl PlayersChanged - Invoking ShowPlayers with table: {TableName}",
                    _curTable.Name);
                _showPlayers?.Invoke(_curTable, after);
            }

            // Update rule engine with new players if initialized, padding
            // up to the playfield's declared seat count.
            if (_ruleEngineInternalAPI is not null && after.Count > 0)
            {
                var seated = ServerToRules.Players(after);
                int cap = seated.Count;
                // A declared count that fails to convert is ignored. Math.Max keeps the cap from
                // falling below the seated count.
                if (_curTable?.GameOptions != null && _curTable.GameOptions.TryGetValue("PlayfieldNumberOfPlayers", out var declaredObj))
                {
                    try { cap = Math.Max(seated.Count, Convert.ToInt32(declaredObj)); } catch { }
                }
                var usedIdx = new HashSet<int>(seated.Select(r => r.PlayerIndex));
                // Fills gaps rather than appending. With seated indices {1, 3} and a declared 4,
                // index 2 and then index 4 are added, and the loop stops once 4 players exist.
                for (int i = 1; i <= cap && seated.Count < cap; i++)
                {
                    if (!usedIdx.Contains(i))
                        seated.Add(new Rule_Engine_Player(i, $"Player-{i}", $"placeholder-player-{i}"));
                }
                _ruleEngineInternalAPI.UpdatePlayers(seated);
            }
        }

        private void EnterState(State state)
        {
            _enterState?.Invoke(state);
        }

        /// <summary>
        /// Ends the table with an empty score list. Observers are refused with a log.
        /// </summary>
        internal async Task SendServerGameOver()
        {
            if (_isObserver) { LogObserverRefusal("SendServerGameOver"); return; }
            await _lobbyInGame.SendEndTable(new List<GameScore>());
        }

        /// <summary>
        /// Throws only when the server rejected the turn and recovery did not produce a valid
        /// resubmit. Observer drops, local refusals and size refusals return quietly, and transport
        /// failures surface as rethrown exceptions from SendServerMove.
        /// </summary>
        internal async Task SendServerMoveOrThrow(IStandaloneTurn standAloneTurn, bool ledgerBacked = false)
        {
            if (_isObserver) { LogObserverRefusal("SendServerMoveOrThrow"); return; }
            var response = await SendServerMove(standAloneTurn, storeIntentOnRejection: true, ledgerBacked);

            // Send-gate refusal: no rejection exists and the recovery
            // already asked for the authoritative world.
            if (response.RefusedByClient) return;

            if (!response.IsValid)
            {
                throw new Exception($"SendServerMove rejected: sent turnIndex={standAloneTurn.TurnIndex} but server expected {response.ExpectedTurnIndex}");
            }
        }

        /// <summary>
        /// Sends one turn and runs the rejection ladder. Oversized payloads are refused before the
        /// gate. Inside the gate the call waits out a pending recovery and checks ledger-backed
        /// integrity, then picks the index and sends. After the gate, failures resync, and
        /// rejections try path 1, then store the intent and resync.
        /// </summary>
        internal async Task<SendPlayResponse> SendServerMove(IStandaloneTurn standAloneTurn, bool storeIntentOnRejection = true, bool ledgerBacked = false)
        {
            // Observers get an invalid response that is not marked as a local refusal, so
            // SendServerMoveOrThrow would treat it as a rejection; it returns earlier for
            // observers.
            if (_isObserver) { LogObserverRefusal("SendServerMove"); return new SendPlayResponse(false, MyUid, standAloneTurn.TurnIndex, "", -1, localRefusal: false); }

            // Size gate: a payload over the table message limit is never
            // sent; the local state is rebuilt from the authoritative history.
            int payloadBytes = Encoding.UTF8.GetByteCount(standAloneTurn.Payload);
            if (payloadBytes > MaxTurnPayloadBytes)
            {
                _logger.LogError(
                    "[SendGate] REFUSED: turn payload is {Bytes} bytes — over the {Max}-byte table message limit (the runner would close the socket and drop it). Not sent; rebuilding from the authoritative history.",
                    payloadBytes, MaxTurnPayloadBytes);
                RaiseRecoveryActivity("turn-too-large", $"bytes={payloadBytes} max={MaxTurnPayloadBytes}");
                BeginRecoveryLatch();
                await ResyncAfterRejection();
                return new SendPlayResponse(false, MyUid, -1, "", -1, localRefusal: true);
            }

            // Stays -1 if the send fails before an index is chosen.
            int sentIndex = -1;
            bool latchRaisedHere = false;

            // Client-side send gate: one submit at a time; a submit issued
            // while a rejection's recovery is pending is held until it ends.
            ExceptionDispatchInfo? sendFailure = null;
            await _sendMoveGate.WaitAsync();
            SendPlayResponse response;
            try
            {
                await HoldForRecoveryAsync();

                // Checked only after the hold, because the hold may have spanned a rebuild that
                // changed both conditions.
                if (ledgerBacked)
                {
                    // A divergence-suppressed client must not author into
                    // the shared ledger.
                    if (_consecutiveDivergenceResyncs > MaxConsecutiveDivergenceResyncs)
                    {
                        _logger.LogWarning(
                            "[SendGate] REFUSED: this client is divergence-suppressed ({Count} consecutive diverged broadcasts, cap {Max}) " +
                            "— it cannot follow the shared history, so it must not author into it. The turn is dropped; local state keeps it (already divergent).",
                            _consecutiveDivergenceResyncs, MaxConsecutiveDivergenceResyncs);
                        return new SendPlayResponse(false, MyUid, -1, "", -1, localRefusal: true);
                    }
                    // The engine's own outbound record must still exist. If it is missing, the
                    // send is cancelled as a local refusal and no resync is requested.
                    if (_ruleEngineInternalAPI is not null
                        && !_ruleEngineInternalAPI.REng_OutboundTurnRecorded(standAloneTurn.Payload))
                    {
                        // The turn's own record was rescinded by a rebuild
                        // while this thread waited at the gate.
                        _logger.LogError(
                            "[SendGate] REFUSED: this turn's own ledger record is gone — a rollback-and-replay rescinded it while the send was held. " +
                            "Cancelling the send instead of recording a turn premised on a world the shared history never produced (#3015). " +
                            "Dropped payload head: {PayloadHead}",
                            standAloneTurn.Payload.Length <= 160 ? standAloneTurn.Payload : standAloneTurn.Payload.Substring(0, 160));
                        return new SendPlayResponse(false, MyUid, -1, "", -1, localRefusal: true);
                    }
                }

                // Use this client's own last accepted server index when the
                // cached ledger lags.
                var turnIndex = standAloneTurn.TurnIndex >= 0
                    ? standAloneTurn.TurnIndex
                    : Math.Max(_currentGameTurns.Count, _lastAcceptedTurnIndex + 1);

                // Raised before the wire send, and only for a first submission, not for a path-1
                // resubmit.
                if (!_path1Resubmitting)
                    _turnSubmitted?.Invoke(turnIndex, standAloneTurn.Payload, standAloneTurn.Author ?? "");

                // A payload that does not parse throws inside the gate. That is captured as a send
                // failure, so a resync is requested and the exception is rethrown.
                var payloadObj = JsonConvert.DeserializeObject(standAloneTurn.Payload) ?? throw new Exception("SendServerMove: payload deserialization failed");
                response = await _lobbyInGame.SendPlay(turnIndex, standAloneTurn.Author ?? "", payloadObj);
                if (response.IsValid)
                {
                    // Math.Max keeps an acceptance that arrives out of order from lowering the
                    // index.
                    _lastAcceptedTurnIndex = Math.Max(_lastAcceptedTurnIndex, turnIndex);
                    _logger.LogDebug("SendServerMove accepted: turnIndex={TurnIndex}", turnIndex);
                }
                else
                {
                    _logger.LogWarning(
                        "SendServerMove REJECTED (turn order mismatch): sentTurnIndex={SentTurnIndex}, expectedTurnIndex={ExpectedTurnIndex}, playerUid={PlayerUid}",
                        turnIndex, response.ExpectedTurnIndex, response.PlayerUid);

                    // The server is authoritative: resync the confirmed-turn
                    // ledger down to its expected index.
                    if (response.ExpectedTurnIndex >= 0 && _lastAcceptedTurnIndex >= response.ExpectedTurnIndex)
                        _lastAcceptedTurnIndex = response.ExpectedTurnIndex - 1;

                    // Every rejection is rebuilt against: raise the latch.
                    latchRaisedHere = BeginRecoveryLatch();
                    RaiseRecoveryActivity("turn-rejected", $"sent={turnIndex} expected={response.ExpectedTurnIndex}");
                }

                sentIndex = turnIndex;
            }
            catch (Exception ex)
            {
                // Captured so the exception can be rethrown with its original stack after the gate
                // is released and the resync has been requested.
                sendFailure = ExceptionDispatchInfo.Capture(ex);
                response = null!;   // unreachable past the failure check below
                if (ex is ErrorResponseException mtl && mtl.Code == MessageTooLargeCode)
                {
                    latchRaisedHere = BeginRecoveryLatch();
                }
            }
            finally
            {
                // Released before any resync, resubmit or re-drive below, because the recursive
                // resubmit takes the gate again.
                _sendMoveGate.Release();
            }

            if (sendFailure is not null)
            {
                // A runner size refusal becomes a quiet local refusal after the resync request; it
                // is not rethrown.
                if (sendFailure.SourceException is ErrorResponseException mtl && mtl.Code == MessageTooLargeCode)
                {
                    _logger.LogError(
                        "[SendGate] the table runner refused the turn as too large: {Message} Rebuilding from the authoritative history.",
                        mtl.Message);
                    RaiseRecoveryActivity("turn-too-large", "runner");
                    await ResyncAfterRejection();
                    return new SendPlayResponse(false, MyUid, -1, "", -1, localRefusal: true);
                }

                // A transport failure: rebuild from the authoritative world,
                // then let the caller see the mutation never arrived.
                _logger.LogError(sendFailure.SourceException,
                    "SendServerMove: no response for the submit — outcome unknown, local state suspect. Requesting FullState resync, then rethrowing.");
                RaiseRecoveryActivity("send-failed", sendFailure.SourceException.GetType().Name);
                await ResyncAfterRejection();
                // Rethrows the original exception with its captured stack.
                sendFailure.Throw();
            }

            if (!response.IsValid)
            {
                // First recovery level: resubmit the same intent once.
                if (!_redriveInFlight && !_path1Resubmitting)
                {
                    var resubmitted = await TryCommutativeResubmit(
                        standAloneTurn, sentIndex, response.ExpectedTurnIndex,
                        storeIntentOnRejection, ledgerBacked);
                    if (resubmitted is not null)
                    {
                        // An accepted resubmit ends the recovery — no rebuild
                        // is coming.
                        if (resubmitted.IsValid && latchRaisedHere)
                            EndRecoveryLatch("path 1 recovered — no rebuild coming");
                        return resubmitted;
                    }
                }

                // Second level: the rejected intent is retained for one
                // re-drive after the resync rebuild.
                if (!storeIntentOnRejection)
                {
                    // Caller owns its retry: a stored intent would double-drive.
                    _logger.LogDebug("[Redrive] caller owns its retry — rejection not stored");
                }
                else if (_redriveInFlight)
                {
                    // The re-driven submit was itself rejected: no second attempt.
                    _logger.LogInformation("[Redrive] the re-driven submit was itself rejected — retry cap reached, dropping");
                }
                else
                {
                    if (_pendingRejectedIntent.HasValue)
                        _logger.LogWarning("[Redrive] replacing an unconsumed pending intent with the newer rejection");
                    // Bound to the table this intent was authored on.
                    _pendingRejectedIntent = (standAloneTurn.Payload, standAloneTurn.Author ?? "", _curTable?.Uid ?? "");
                    _logger.LogInformation("[Redrive] intent stored — will re-drive after the resync rebuild");
                }

                // Requested in every rejection branch that reaches here, including a re-driven
                // submit that was rejected again.
                await ResyncAfterRejection();
            }
            return response;
        }

        /// <summary>
        /// Sets the loop flag on the calling flow only, so tests can exercise path 1's on-loop
        /// refusal without running the consumer.
        /// </summary>
        internal static void MarkEngineEventLoopForTests() => _onEngineEventLoop.Value = true;

        internal void SubstituteRuleEngineForTests(IRuleEngine ruleEngine) => _ruleEngineInternalAPI = ruleEngine;

        internal IGameSurface? RelayForTests => _relay;

        /// <summary>
        /// Sets the count to 4, one over the cap, which makes every ledger-backed send a local
        /// refusal.
        /// </summary>
        internal void ForceDivergenceSuppressionForTests() => _consecutiveDivergenceResyncs = MaxConsecutiveDivergenceResyncs + 1;

        /// <summary>
        /// Turn-rejection path 1: resubmit the same payload once when the
        /// rejection was spurious or the server's gap has arrived and our
        /// own record survived in the in-flight tail.
        /// </summary>
        /// <returns>The resubmit response, or null to defer to the resync lane.</returns>
        private async Task<SendPlayResponse?> TryCommutativeResubmit(
            IStandaloneTurn standAloneTurn,
            int sentIndex,
            int expectedIndex,
            bool storeIntentOnRejection,
            bool ledgerBacked)
        {
            // An expected index below 0 gives nothing to compare against.
            if (expectedIndex < 0) return null;  // no expected index — resync lane
            // A pending divergence rebuild means the ledger can no longer
            // be trusted.
            if (_divergencePendingRebuild)
            {
                _logger.LogInformation("[Path1] a history divergence is pending its rebuild — the ledger cannot be trusted, resync lane");
                RaiseRecoveryActivity("path1-declined", "divergence-pending-rebuild");
                return null;
            }
            // The server is ahead of this client. For example, sent 7 and expected 9 means two
            // turns from other players landed first, so the ledger must hold at least 9 turns
            // before resubmitting.
            if (expectedIndex > sentIndex)
            {
                if (_onEngineEventLoop.Value)
                {
                    // The engine event loop must not block waiting for
                    // broadcasts it would itself have to process.
                    _logger.LogInformation("[Path1] real interceptor(s) but running on the engine event loop — broadcasts cannot arrive during a wait here; resync lane");
                    RaiseRecoveryActivity("path1-declined", "on-engine-event-loop");
                    return null;
                }
                // Wait for the confirmed-turn ledger to materialize the
                // server's gap, bounded at about 2 s.
                {
                    // Polls with real-time Task.Delay, not Clock, and stops early once the ledger
                    // count reaches the expected index.
                    const int budget = 40;   // × 50 ms ≈ 2 s
                    for (var waited = 0;
                         _currentGameTurns.Count < expectedIndex
                         && waited < budget;
                         waited++)
                        await Task.Delay(50);
                }

                if (_currentGameTurns.Count < expectedIndex)
                {
                    _logger.LogInformation(
                        "[Path1] confirmed-turn count did not reach the expected index within the 2 s budget ({Count} < {Expected}) — cannot verify the interceptors arrived; resync lane",
                        _currentGameTurns.Count, expectedIndex);
                    RaiseRecoveryActivity("path1-declined", $"interceptors-not-arrived count={_currentGameTurns.Count} expected={expectedIndex}");
                    return null;
                }

                // Checked again because a broadcast processed during the wait can report a
                // divergence.
                if (_divergencePendingRebuild)
                {
                    _logger.LogInformation("[Path1] divergence detected during the wait — resync lane");
                    RaiseRecoveryActivity("path1-declined", "divergence-during-wait");
                    return null;
                }

                // The wait may have spanned a rebuild: if our own record is
                // no longer in the in-flight tail, defer to the resync lane.
                if (_ruleEngineInternalAPI is null || !_ruleEngineInternalAPI.REng_HasInFlightOwnRecord(standAloneTurn.Payload))
                {
                    _logger.LogInformation("[Path1] our record is no longer in the in-flight tail (rolled back, or already confirmed/rebuilt) — resync lane");
                    RaiseRecoveryActivity("path1-declined", "own-record-rolled-back-or-consumed");
                    return null;
                }

                _logger.LogInformation("[Path1] our record survived reconciliation in the in-flight tail — resubmitting the same payload");
                RaiseRecoveryActivity("path1-resubmitting", "interceptors-commuted");
            }
            else
            {
                // Spurious: the client's confirmed ledger lags the server's.
                _logger.LogInformation(
                    "[Path1] spurious rejection (expected {Expected} ≤ sent {Sent}, no interceptor) — resubmitting the same payload",
                    expectedIndex, sentIndex);
                RaiseRecoveryActivity("path1-resubmitting", $"spurious-rejection expected={expectedIndex} sent={sentIndex}");
            }

            // Held for the whole recursive call, which therefore skips the recovery hold and
            // TurnSubmitted, and cannot start another path 1.
            _path1Resubmitting = true;
            try
            {
                // Re-route through the full send path (and its gate) with
                // the same payload.
                var resubmitted = await SendServerMove(
                    new REStandaloneTurn(standAloneTurn.Payload, standAloneTurn.Author ?? ""),
                    storeIntentOnRejection, ledgerBacked);
                _logger.LogInformation(resubmitted.IsValid
                    ? "[Path1] resubmitted and accepted — recovery complete, no resync"
                    : resubmitted.RefusedByClient
                        ? "[Path1] resubmit CANCELLED by the send-time integrity gate — the record vanished between the probe and the wire; no resync ran"
                        : "[Path1] resubmit rejected again — the stage-2 lane took over inside the recursive call");
                RaiseRecoveryActivity(
                    resubmitted.IsValid ? "path1-accepted"
                    : resubmitted.RefusedByClient ? "path1-cancelled"
                    : "path1-rejected-again",
                    "");
                return resubmitted;
            }
            finally
            {
                _path1Resubmitting = false;
            }
        }

        /// <summary>
        /// Requests the full state and returns; the rebuild arrives later as an activation. If the
        /// request itself fails, the latch is lowered at once so held submits are not stuck until
        /// the deadline.
        /// </summary>
        private async Task ResyncAfterRejection()
        {
            // A rejected turn means our local state is suspect. Ask the
            // server for the full board state; it arrives as an activation
            // that rebuilds the table from the authoritative ledger.
            try
            {
                _logger.LogWarning("SendServerMove rejection: requesting FullState resync — rebuilding from the authoritative history");
                RaiseRecoveryActivity("resync-requested", "FullState");
                await _lobbyInGame.SendQueryState();
            }
            catch (Exception queryEx)
            {
                _logger.LogError(queryEx,
                    "ResyncAfterRejection: SendQueryState failed — state stays diverged until the next broadcast-driven resync");
                RaiseRecoveryActivity("resync-request-failed", queryEx.GetType().Name);
                // Nothing is coming to end the recovery — lower the hold
                // rather than freeze.
                EndRecoveryLatch("the resync request itself failed");
            }
        }

        // ---- Rejection-recovery latch ----------------------------------
        // One latch per rejection recovery; submits held while it is up
        // proceed after it completes or its deadline passes.

        private bool BeginRecoveryLatch()
        {
            // Join a live latch rather than overwriting it, so threads
            // waiting on it are not orphaned.
            if (_recoveryLatch is { Task.IsCompleted: false })
            {
                _logger.LogInformation("[RecoveryLatch] another rejection while a recovery is already pending — keeping the original deadline");
                return false;
            }
            // RunContinuationsAsynchronously keeps EndRecoveryLatch from resuming held submits
            // inline on the thread that lowers the latch.
            _recoveryLatch = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The deadline uses real time through Task.Delay, not Clock, and is captured once for
            // this latch.
            _recoveryLatchDeadline = Task.Delay(RecoveryLatchTimeout);
            _logger.LogInformation("[RecoveryLatch] raised — new local submits are held until this recovery completes (deadline {Timeout})", RecoveryLatchTimeout);
            RaiseRecoveryActivity("recovery-started", $"latch raised, deadline {RecoveryLatchTimeout}");
            return true;
        }

        /// <summary>
        /// Idempotent. The field is cleared before the task completes, so a resumed submit sees no
        /// latch.
        /// </summary>
        private void EndRecoveryLatch(string reason)
        {
            var latch = _recoveryLatch;
            // Already lowered.
            if (latch is null || latch.Task.IsCompleted) return;
            _recoveryLatch = null;
            _logger.LogInformation("[RecoveryLatch] lowered ({Reason}) — held submits may proceed", reason);
            latch.TrySetResult(true);
            RaiseRecoveryActivity("recovery-ended", reason);
        }

        // The rebuild ends the recovery unless a re-drive is still owed.
        private void OnRecoveryRebuildComplete()
        {
            if (_recoveryLatch is null) return;
            if (_redriveQueued || _redriveInFlight)
            {
                _logger.LogInformation("[RecoveryLatch] rebuild complete but a re-drive is still owed — staying up");
                return;
            }
            EndRecoveryLatch("rebuild complete");
        }

        // Called with the send gate held: releases it while waiting for the
        // pending recovery (or its deadline), then takes it again.
        private async Task HoldForRecoveryAsync()
        {
            if (_redriveInFlight || _path1Resubmitting) return;
            var latch = _recoveryLatch;
            if (latch is null || latch.Task.IsCompleted) return;
            var deadline = _recoveryLatchDeadline;
            _logger.LogInformation("[RecoveryLatch] a rejection recovery is pending — holding this submit rather than authoring it against state about to be rebuilt");
            _sendMoveGate.Release();
            try
            {
                // A timeout increments RecoveryLatchTimeouts and lowers the latch for every held
                // submit, not just this one.
                if (await Task.WhenAny(latch.Task, deadline).ConfigureAwait(false) != latch.Task)
                {
                    RecoveryLatchTimeouts++;
                    _logger.LogWarning("[RecoveryLatch] recovery did not complete within {Timeout} — releasing the held submit rather than freezing this client", RecoveryLatchTimeout);
                    EndRecoveryLatch("timeout");
                }
            }
            finally
            {
                // Always retakes the gate, even if the wait threw, because SendServerMove's
                // finally releases it once.
                await _sendMoveGate.WaitAsync().ConfigureAwait(false);
            }
        }

        private void CliCli(string cType, string cPayload)
        {
             _logger.LogDebug("CliCli: {Type} {Payload} for {Username}", cType, cPayload, _login.Username());
             _clicli?.Invoke(cType, cPayload);
        }

        /// <summary>
        /// Writes one "uid: action" line per legal action of every player into a fixed label at
        /// container 0, group 3, sequence 2. An empty list writes empty text.
        /// </summary>
        private void SendLegalActionsToUILabel(IReadOnlyList<PlayerLegalActionsDTO> allPlayersLegalActions)
        {
            var text = new System.Text.StringBuilder();
            foreach (var p in allPlayersLegalActions)
            {
                foreach (var ga in p.LegalActions)
                {
                    text.AppendLine($"{p.PlayerUid}: {ga.DisplayName}");
                }
            }
            _relay.UpdateUIState(new UIUpdate { ComponentType = "Label", ContainerIndex = 0, GroupIndex = 3, SequenceIndex = 2, Text = text.ToString() });
        }

        /// <summary>
        /// Raises GameStateUpdated with every player's legal actions. ItIsYourTurn is raised only
        /// for this client's entry, and only when it has an action. Returns true when any player
        /// has at least one action. A mismatch between the action count and the index is only
        /// logged.
        /// </summary>
        private bool SendItsYourTurnIfItIs(int turnIndex)
        {
            RequireRuleEngine();
            var state = _ruleEngineInternalAPI.REng_GetState();
            if (state is null)
            {
                _logger.LogWarning("SendItsYourTurnIfItIs: REng_GetState returned null for turnIndex={TurnIndex}", turnIndex);
                return false;
            }
            if (state.ActionsSinceStart.Count != turnIndex)
            {
                _logger.LogWarning(
                    "SendItsYourTurnIfItIs: ActionsSinceStart.Count mismatch. actions={ActionCount} turnIndex={TurnIndex} player={Username}",
                    state.ActionsSinceStart.Count, turnIndex, _login.Username());
            }

            var allValidMoves = _ruleEngineInternalAPI.GetValidMoves(state!);
            SendLegalActionsToUILabel(allValidMoves);

            // V2: Fire new GameStateUpdated event with world snapshot
            _gameStateUpdated?.Invoke(state!, turnIndex, allValidMoves);

            bool validMoveFound = false;
            foreach (var lva in allValidMoves)
            {
                if (lva.LegalActions.Count >= 1)
                    validMoveFound = true;

                if (lva.PlayerUid == _myPlayerUid)
                {
                    // V2: Fire new ItIsYourTurn event with PlayerLegalActionsDTO
                    if (lva.LegalActions.Count >= 1)
                        _itIsYourTurn?.Invoke(lva, turnIndex);
                }
            }
            return validMoveFound;
        }

        /// <summary>
        /// Only enqueues. Events written before the consumer is initialized wait in the channel,
        /// and after the channel completes the event is dropped with an error log.
        /// </summary>
        private void AcceptPayload(object payload, string playerUid, int turnIndex, string turnUid)
        {
            // This is called by the lobby FSM callback thread - must be fast
            var evt = new AcceptPayloadEvent(payload, playerUid, turnIndex, turnUid);

            if (!_eventChannel.Writer.TryWrite(evt))
            {
                _logger.LogError("AcceptPayload: Failed to enqueue event to channel");
            }
        }

        // Records a broadcast turn's payload in the ledger, deduping by
        // turnIndex so a turn delivered twice is not applied twice.
        internal void RecordAcceptedTurn(AcceptPayloadEvent evt)
        {
            if (_currentGameTurns.Any(t => t.TurnIndex == evt.TurnIndex))
            {
                _logger.LogWarning(
                    "ProcessAcceptPayload: duplicate delivery of turnIndex={TurnIndex} (turnUid={TurnUid}) — not re-counted",
                    evt.TurnIndex, evt.TurnUid);
                return;
            }
            var payload = JsonConvert.SerializeObject(evt.Payload);
            _currentGameTurns.Add(new Rule_Engine_GameTurn(evt.TurnIndex, evt.TurnUid, payload, evt.PlayerUid, null));
        }

        /// <summary>
        /// Handles broadcasts only for engines with action rules. BoardUpdated returns early for
        /// those engines, so each broadcast is applied by exactly one of the two paths.
        /// </summary>
        private async Task ProcessAcceptPayloadAsync(AcceptPayloadEvent evt)
        {
            RequireRuleEngine();
            // The game rules are not concerned with simple card or chip moves or
            // chat from the table. Filtering these out avoids invalid state hash
            // generation and improves performance.
            if (!_ruleEngineInternalAPI.HasActionRules()) return;

            _logger.LogDebug("ProcessAcceptPayload: {Payload} for {PlayerUid} at {TurnIndex}",
                evt.Payload, evt.PlayerUid, evt.TurnIndex);

            // Deserialize the GameActionDTO from the payload
            if (evt.Payload is not JToken payloadToken)
                throw new Exception("Invalid payload type in game turn payload: " + evt.Payload.GetType().FullName);

            var action = payloadToken.ToObject<GameActionDTO>()
                ?? throw new Exception("Failed to deserialize GameActionDTO from payload");

            // A turn delivered twice is applied only once.
            if (_currentGameTurns.Any(t => t.TurnIndex == evt.TurnIndex))
            {
                RecordAcceptedTurn(evt);
                return;
            }

            // Fire new GameActionAccepted event for authoring tool
            _gameActionAccepted?.Invoke(action, evt.PlayerUid, evt.TurnIndex);

            // Create PlayerActionDTO with action and metadata
            var playerAction = new PlayerActionDTO(action, evt.PlayerUid);

            // Update game state with the move
            _ruleEngineInternalAPI?.ServerUpdateState(playerAction);
            RecordAcceptedTurn(evt);

            // Check for legal moves and send prompt
            bool validMoveFound = SendItsYourTurnIfItIs(evt.TurnIndex + 1);

            // Handle no valid moves case
            if (!validMoveFound && _isCreator == true)
            {
                await SendServerGameOver();
            }
        }

        /// <summary>
        /// Handles full-history broadcasts for engines without action rules. The engine receives
        /// the whole list, divergence is checked, the newest turn is appended to the ledger, and
        /// marker events and timers follow.
        /// </summary>
        private Task BoardUpdated(ITableInfo table, List<IValidTurn> allturns, List<GamePlayer> players, int nextPlayerOrder)
        {
            // Lobby session with no rule engine: only report the latest
            // PlayfieldVersion marker.
            if (_ruleEngineInternalAPI is null && _lobbySession)
            {
                var rules = ServerToRules.Turns(allturns);
                // Scans from the end, so only the most recent PlayfieldVersion marker is reported.
                for (int i = rules.Count - 1; i >= 0; i--)
                {
                    var pv = ReplayMarkers.TryParsePlayfieldVersion(rules[i]?.Payload);
                    if (pv is null) continue;
                    _logger.LogInformation(
                        "BoardUpdated (no rule engine): PlayfieldVersion marker at index {TurnIndex} names playfield '{Env}' — raising PlayfieldVersionDetected for the lobby",
                        rules[i].TurnIndex, pv.PlayfieldEnvelopeId);
                    _playfieldVersionDetected?.Invoke(pv, rules[i].TurnIndex, rules);
                    break;
                }
                return Task.CompletedTask;
            }

            RequireRuleEngine();

            // EventChannel mode: The event channel handles sequencing via events
            // Component-based mode: Historical replay handles it via backlog
            if (_ruleEngineInternalAPI.HasActionRules())
            {
                return Task.CompletedTask;
            }

            var latestTurn = allturns.Last() ?? throw new Exception("BoardUpdated: latestTurn is null");
            // The newest turn's server timestamp is given to the timer clock before the timers are
            // refreshed at the end of this method.
            if (latestTurn.Timestamp is { } stamp)
                TurnTimerClockOrCreate().ObserveServerStamp(stamp);

            var gameTurns = ServerToRules.Turns(allturns);

            _ruleEngineInternalAPI.ServerTableUpdate(gameTurns);

            // Divergence gate: the confirmed history diverged from the
            // server's; raise a rollback-and-replay unless the client has
            // already failed to recover too many times in a row.
            if (_ruleEngineInternalAPI.ConsumeHistoryDivergence())
            {
                // Each diverged broadcast counts. The pending flag stays set even past the cap, so
                // path 1 keeps declining until a rebuild completes.
                _divergencePendingRebuild = true;
                _consecutiveDivergenceResyncs++;
                if (_consecutiveDivergenceResyncs > MaxConsecutiveDivergenceResyncs)
                {
                    _logger.LogError(
                        "BoardUpdated: {Attempts} rollback-and-replay rebuilds were attempted " +
                        "and none brought this client to server truth; the last {DivergedBroadcasts} " +
                        "consecutive broadcasts have all diverged ({TurnCount} authoritative turns). " +
                        "Suppressing further rebuilds. This client's state does not follow from the " +
                        "shared turn stream and cannot be repaired in place; the rule engine's " +
                        "[STATE_CENSUS] dump at the failed apply names the turn. Divergence stays " +
                        "latched, so turn-rejection path 1 will not trust the ledger.",
                        MaxConsecutiveDivergenceResyncs, _consecutiveDivergenceResyncs, gameTurns.Count);
                }
                else
                {
                    _logger.LogWarning(
                        "BoardUpdated: confirmed turn history diverged from server — raising HistoryDivergenceDetected for rollback-and-replay ({TurnCount} authoritative turns, attempt {Attempt} of {Max})",
                        gameTurns.Count, _consecutiveDivergenceResyncs, MaxConsecutiveDivergenceResyncs);
                    RaiseRecoveryActivity("divergence-detected", $"turns={gameTurns.Count} attempt={_consecutiveDivergenceResyncs}/{MaxConsecutiveDivergenceResyncs}");
                    _historyDivergenceDetected?.Invoke(gameTurns);
                }
            }
            else
            {
                // A single clean broadcast clears the run of divergences and lifts the
                // ledger-backed send suppression.
                _consecutiveDivergenceResyncs = 0;
            }

            // Create a new Rule_Engine_GameTurn from the valid turn
            var payload = JsonConvert.SerializeObject(latestTurn.Payload);
            // Only the newest turn of each broadcast is appended; earlier entries come from prior
            // broadcasts or the activation snapshot.
            _currentGameTurns.Add(new Rule_Engine_GameTurn(latestTurn.TurnIndex, latestTurn.TurnUid, payload, latestTurn.PlayerUid, latestTurn.Timestamp));

            // Detect GameReset turn and fire event so the UI can replay
            // the post-reset deal.
            if (ReplayMarkers.TryParseGameReset(payload) is not null)
            {
                _logger.LogInformation(
                    "BoardUpdated: GameReset turn detected at index {TurnIndex} — raising GameResetDetected",
                    latestTurn.TurnIndex);
                _gameResetDetected?.Invoke(gameTurns);
            }

            // Detect a confirmed PlayfieldVersion turn in the shared history.
            var pfVersion = ReplayMarkers.TryParsePlayfieldVersion(payload);
            if (pfVersion is not null)
            {
                _logger.LogInformation(
                    "BoardUpdated: PlayfieldVersion turn detected at index {TurnIndex} — playfield '{Env}' → catalog version {Ver}; raising PlayfieldVersionDetected",
                    latestTurn.TurnIndex, pfVersion.PlayfieldEnvelopeId, pfVersion.CatalogVersion);
                // A broadcast can only switch hints off. Turning them back on happens only when a
                // rebuild recomputes them from the whole history.
                if (pfVersion.Hints is false)
                {
                    _tableAllowsHints = false;
                    ApplyHintRule();
                }
                _playfieldVersionDetected?.Invoke(pfVersion, latestTurn.TurnIndex, gameTurns);
            }

            var switched = ReplayMarkers.TryParseSwitchTable(payload);
            if (switched is not null)
            {
                _logger.LogInformation(
                    "BoardUpdated: SwitchTable turn detected at index {TurnIndex} — the game moved to table '{New}'; raising SwitchTableDetected",
                    latestTurn.TurnIndex, switched.NewTableUid);
                _switchTableDetected?.Invoke(switched, latestTurn.TurnIndex);
            }

            _logger.LogDebug(
                "BoardUpdated: Firing GameTurnsUpdated event with {TurnCount} turns, subscribers: {SubscriberCount}",
                gameTurns.Count, _gameTurnsUpdated?.GetInvocationList().Length ?? 0);
            // Subscribers receive the server's full list, not _currentGameTurns.
            _gameTurnsUpdated?.Invoke(gameTurns);
            RefreshTurnTimers();

            return Task.CompletedTask;
        }

        /// <summary>
        /// The consumer starts before the lobby loop and runs alongside it. When the lobby loop
        /// ends, closing the intake both completes the channel and lets a consumer still waiting
        /// for initialization exit.
        /// </summary>
        async Task IGameSession.RunAsync(CancellationToken ct)
        {
            var consumerTask = RunEventConsumerAsync(ct);
            try
            {
                await _lobbyInGame.RunAsync(ct);
            }
            finally
            {
                // Close consumer intake, then wait for the consumer to drain
                // its remaining items.
                _eventIntakeClosed = true;
                _eventChannel.Writer.TryComplete();
            }
            await consumerTask;
        }

        private async Task RunEventConsumerAsync(CancellationToken ct)
        {
            _logger.LogDebug("Event consumer loop starting");
            // Marks this flow as the engine event loop for everything awaited from it.
            _onEngineEventLoop.Value = true;

            // Wait for initialization event before processing gameplay events
            while (!_initialized && !_eventIntakeClosed && !ct.IsCancellationRequested)
            {
                await Task.Delay(100);
            }
            if (!_initialized)
            {
                _logger.LogDebug("Event consumer loop exiting before initialization");
                return;
            }

            try
            {
                // Events are handled strictly one at a time, each awaited to completion. A
                // DoAction's send round trip therefore delays later accepted payloads, which is
                // why path 1 will not wait on this loop.
                await foreach (var evt in _eventChannel.Reader.ReadAllAsync(ct))
                {
                    try
                    {
                        switch (evt)
                        {
                            case AcceptPayloadEvent acceptEvt:
                                await ProcessAcceptPayloadAsync(acceptEvt);
                                break;

                            case DoActionEvent doActionEvt:
                                await ProcessDoActionAsync(doActionEvt);
                                break;

                            case RedrivePendingIntentEvent redriveEvt:
                                await ProcessRedriveAsync(redriveEvt);
                                break;

                            // Completing the writer stops new events. The loop returns right after
                            // FireQuit, so events still buffered are not read.
                            case QuitGameEvent:
                                _logger.LogDebug("QuitGameEvent received, triggering graceful exit");
                                // Stop the event channel to terminate this consumer loop
                                _eventChannel.Writer.TryComplete();
                                // Call FireQuit to allow the lobby manager to handle the exit
                                await _lobbyInGame.FireQuit();
                                return;
                            default:
                                _logger.LogWarning("Unknown event type: {EventType}", evt.GetType().Name);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing event {EventType}", evt.GetType().Name);
                        // Continue processing - don't let one bad event break the consumer
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Event consumer loop cancelled");
            }
            finally
            {
                _logger.LogDebug("Event consumer loop exiting");
            }
        }

        /// <summary>
        /// Runs on the event loop. With no engine, the intent is dropped and the latch is lowered,
        /// since no re-drive will follow.
        /// </summary>
        private async Task ProcessRedriveAsync(RedrivePendingIntentEvent evt)
        {
            if (_ruleEngineInternalAPI is null)
            {
                _logger.LogWarning("[Redrive] no rule engine — intent dropped");
                _redriveQueued = false;
                EndRecoveryLatch("re-drive impossible (no rule engine)");
                return;
            }
            // _redriveInFlight is held through the re-driven authorship
            // flow so a rejected re-drive is not stored and re-driven again.
            _redriveInFlight = true;
            try
            {
                // While _redriveInFlight is set, SendServerMove skips the hold and path 1 and does
                // not store a rejection again.
                bool resubmitted = await _ruleEngineInternalAPI.REng_TryRedriveTurn(evt.Payload, evt.Author);
                _logger.LogInformation("[Redrive] outcome: {Outcome}",
                    resubmitted ? "resubmitted" : "dropped");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Redrive] re-drive threw — intent dropped");
            }
            finally
            {
                // Always clears both flags and lowers the latch, whether the re-drive resubmitted,
                // was dropped or threw.
                _redriveInFlight = false;
                _redriveQueued = false;
                // The re-drive is the last act of its rebuild: only now may
                // held submits proceed.
                EndRecoveryLatch("re-drive complete");
            }
        }

        /// <summary>
        /// Runs on the event loop with storeIntentOnRejection false. Every outcome, including a
        /// rejected response or an exception, completes the caller's task source.
        /// </summary>
        private async Task ProcessDoActionAsync(DoActionEvent evt)
        {
            try
            {
                if (_ruleEngineInternalAPI is null)
                {
                    evt.ResponseTcs.SetException(new Exception("_ruleEngineInternalAPI should be created by the time of DoAction"));
                    return;
                }

                // Create StandAloneTurn from GameAction
                var standAloneTurn = new REStandaloneTurn(
                    evt.TurnIndex,
                    JsonConvert.SerializeObject(evt.GameAction),
                    _myPlayerUid ?? string.Empty);

                var response = await SendServerMove(standAloneTurn, storeIntentOnRejection: false);
                evt.ResponseTcs.SetResult(response);
            }
            catch (Exception ex)
            {
                evt.ResponseTcs.SetException(ex);
            }
        }

        State IGameSession.GetSessionState()
        {
            return _lobbyInGame.GetState();
        }

        /// <summary>
        /// Only enqueues. The quit is processed by the consumer loop in order, and a consumer that
        /// never initialized never processes it.
        /// </summary>
        Task IGameSession.FireQuit()
        {
            // Enqueue QuitGameEvent to be processed in consumer loop
            var evt = new QuitGameEvent();
            if (!_eventChannel.Writer.TryWrite(evt))
            {
                _logger.LogError("GameEnded: Failed to enqueue event to channel");
            }

            return Task.CompletedTask;
        }

        bool IGameSession.IsObserver => _isObserver;
        PlayCertificate? IGameSession.PlayCertificate => _lobbyInGame.PlayCertificate;

        /// <summary>
        /// No lobby call is made. The client is switched to a watching role with pacing forced to
        /// 0, while _myPlayerUid is left as it was.
        /// </summary>
        void IGameSession.EnterReplay(ITableInfo table, List<GamePlayer> players)
        {
            // A replay is watched, never played: observer mode, no creator
            // authority, and no move pacing.
            _isObserver = true;
            _isReplay = true;
            ApplyPacing();
            _isCreator = false;
            _myPlayerOrder = null;
            _lastKnownRuleEngineId = table.RuleEngineId ?? "";
            _lastKnownRuleEngineName = table.RuleEngineName ?? "";
            _curTable = table;
            _curPlayers = players;
            _seatedPlayers = players;
        }

        async Task<ITableInfo> IGameSession.SendObserveTable(string tableUid)
        {
            // Observer mode is set before the request, so any send made while it is in flight is
            // already refused.
            _isObserver = true;
            LeaveReplay();
            var tableInfo = await _lobbyInGame.SendObserveTable(tableUid);
            // Cache RuleEngineId like TableActivation does.
            _lastKnownRuleEngineId = tableInfo.RuleEngineId ?? "";
            _lastKnownRuleEngineName = tableInfo.RuleEngineName ?? "";
            _curTable = tableInfo;
            // Only an active table gets an immediate full-state request; its answer drives the
            // rebuild.
            if (tableInfo.Status == "active")
            {
                // Always query full state after observing an active table.
                await _lobbyInGame.SendQueryState();
            }
            return tableInfo;
        }

        Task IGameSession.SendQueryState() => _lobbyInGame.SendQueryState();

        void IGameSession.MarkLobbySession() => _lobbySession = true;

        async Task<ITableInfo> IGameSession.SendJoinTable(string tableUid)
        {
            _isObserver = false;
            LeaveReplay();
            var tableInfo = await _lobbyInGame.SendJoinTable(tableUid);
            _lastKnownRuleEngineId = tableInfo.RuleEngineId ?? "";
            _lastKnownRuleEngineName = tableInfo.RuleEngineName ?? "";
            _curTable = tableInfo;
            return tableInfo;
        }

        async Task<ITableInfo> IGameSession.SendOpenDetachedTable(string ticket)
        {
            _isObserver = false;
            LeaveReplay();
            var tableInfo = await _lobbyInGame.SendOpenDetachedTable(ticket);
            _lastKnownRuleEngineId = tableInfo.RuleEngineId ?? "";
            _lastKnownRuleEngineName = tableInfo.RuleEngineName ?? "";
            _curTable = tableInfo;
            return tableInfo;
        }

        async Task<ITableInfo> IGameSession.SendCreateTable(ITableInfo table, List<IValidTurn>? replayTurns)
        {
            _isObserver = false;
            LeaveReplay();
            // The request's id is remembered first, then replaced by the response's id when that
            // is not empty.
            if (!string.IsNullOrEmpty(table.RuleEngineId))
            {
                _lastKnownRuleEngineId = table.RuleEngineId;
                _lastKnownRuleEngineName = table.RuleEngineName;
            }
            var tableInfo = await _lobbyInGame.SendCreateTable(table, replayTurns);
            if (!string.IsNullOrEmpty(tableInfo.RuleEngineId))
            {
                _lastKnownRuleEngineId = tableInfo.RuleEngineId;
                _lastKnownRuleEngineName = tableInfo.RuleEngineName;
            }
            _curTable = tableInfo;
            return tableInfo;
        }

        bool IGamePlay.AutoPlay()
        {
            // Returns false before a rule engine exists.
            return _ruleEngineInternalAPI is not null && _ruleEngineInternalAPI.REng_Core_AutoPlay();
        }

        void IGamePlay.UpdateConstraints()
        {
            // Throws before a rule engine exists, unlike AutoPlay.
            RequireRuleEngine();
            _ruleEngineInternalAPI?.REng_Core_UpdateConstraints();
        }

        /// <summary>
        /// The returned task completes when the consumer loop sends the action. If the channel is
        /// closed, it fails at once. The task source uses default options, so awaiting code may
        /// resume inline on the consumer loop.
        /// </summary>
        Task<SendPlayResponse> IGamePlay.DoAction(int turnIndex, GameActionDTO gameAction)
        {
            var tcs = new TaskCompletionSource<SendPlayResponse>();
            var evt = new DoActionEvent(turnIndex, gameAction, tcs);

            if (!_eventChannel.Writer.TryWrite(evt))
            {
                tcs.SetException(new Exception("DoAction: Failed to enqueue event to channel"));
            }

            return tcs.Task;
        }

        async Task<bool> IGamePlay.DoMove(Move move)
        {
            RequireRuleEngine();
            // Ordinary moves pass false for the free-move flag, DoFreeMove passes true, and
            // SubmitMutate sends a Mutate with false.
            return _ruleEngineInternalAPI is not null && await _ruleEngineInternalAPI.REng_Core_DoMove(move, false);
        }

        async Task<bool> IGamePlay.DoFreeMove(Move move)
        {
            RequireRuleEngine();
            return await _ruleEngineInternalAPI.REng_Core_DoMove(move, true);
        }

        async Task<bool> IGamePlay.SubmitMutate(Mutate mutate)
        {
            RequireRuleEngine();
            return await _ruleEngineInternalAPI.REng_Core_DoMove(mutate, false);
        }

        Task<bool> IGamePlay.DoManipulation(ManipulationCommand manipulationCommand)
        {
            // The manipulation runs on the thread pool; without an engine, false is returned
            // without starting a task.
            return _ruleEngineInternalAPI is not null
                ? Task.Run(async () =>
                {
                    var commandResult = await _ruleEngineInternalAPI.REng_Core_DoManipulation(manipulationCommand);
                    return commandResult;
                })
                : Task.FromResult(false);
        }

        Task<bool> IGameAuthoring.SetZonePlugins(ContainerAddress address, List<string> pluginNames)
            => _ruleEngineInternalAPI is not null
                ? _ruleEngineInternalAPI.REng_Core_SetZonePlugins(address, pluginNames)
                : Task.FromResult(false);

        Task<bool> IGameAuthoring.AddComponent(DorrovanComponentInfo component)
            => _ruleEngineInternalAPI is null
                ? Task.FromResult(false)
                : _ruleEngineInternalAPI.REng_Core_AddComponent(component);

        Task IGameSetup.RunAutoStartManipulations()
            => _ruleEngineInternalAPI?.REng_GameState_RunAutoStartManipulations() ?? Task.CompletedTask;

        /// <summary>
        /// The engine is reshuffled only if it exists, but the seed is recorded either way.
        /// </summary>
        void IGameSetup.SetGameSeed(int seed)
        {
            _ruleEngineInternalAPI?.REng_GameState_Shuffle(seed);
            _gameSeed = seed;
        }

        /// <summary>
        /// Executes the manipulation directly and returns the move it produced. The result is null
        /// without an engine, or for a manipulation that yields no move.
        /// </summary>
        async Task<Move> IGamePlay.BuildClickMove(ManipulationCommand command)
        {
            if (_ruleEngineInternalAPI is null) return null!;
            await _ruleEngineInternalAPI.REng_ExecuteManipulationDirect(command);
            return command.ResultMove!; // null for non-move manipulations
        }

        List<ManipulationFunction> IGameReadModel.GetAvailableManipulations(string context)
        {
            if (_ruleEngineInternalAPI is not null)
                return _ruleEngineInternalAPI.REng_GetAvailableManipulations(context);
            return new List<ManipulationFunction>();
        }

        Dictionary<string, string> IGameReadModel.GetPluginPublicStates()
            => _ruleEngineInternalAPI?.REng_GetPluginPublicStates() ?? new Dictionary<string, string>();

        UiSortHandPreview? IGameReadModel.UiSortHandPreview(int site)
            => _ruleEngineInternalAPI?.REng_UiSortHandPreview(site);

        StateV2 IGameReadModel.GetBoardState()
        {
            _logger.LogDebug("[V2] GameEngineImpl.GetBoardState: Using V2 state retrieval");
            RequireRuleEngine();
            // Throws before a rule engine exists, and also when the engine reports no state.
            return _ruleEngineInternalAPI.REng_GetState() ?? throw new Exception("REng_GetState returned null");
        }

        Task IGameSession.SendCliCli(string cType, string cPayload, CliCliTo to)
        {
            // Observers are refused with a log. The recipient is sent as the enum value's name.
            if (_isObserver) { LogObserverRefusal($"SendCliCli(cType={cType})"); return Task.CompletedTask; }
            return _lobbyInGame.SendCliCli(cType, cPayload, to.ToString());
        }
        Task IGameSession.SendLeaveTable() => _lobbyInGame.SendLeaveTable();

        Task IGameSession.SendEndTable(List<GameScore> scores)
        {
            // Observers drop the end-table request without any log.
            if (_isObserver) return Task.CompletedTask;
            return _lobbyInGame.SendEndTable(scores);
        }
        Task IGameSession.FireGoToLobby() => _lobbyInGame.FireGoToLobby();

        /// <summary>
        /// Packs the ledger into ReplayData, or returns null when it is empty. The seed comes from
        /// the table, or 0 without one, not from _gameSeed. Every turn is marked Ordered, and empty
        /// payloads become null. Nothing is awaited, so the task is already complete.
        /// </summary>
        async Task<ReplayData?> IGameSession.SuspendGame()
        {
            ReplayData? saved = null;
            if (_currentGameTurns is not null && _currentGameTurns.Count > 0)
            {
                saved = new ReplayData
                {
                    Seed = (ulong)(_curTable?.Seed ?? 0),
                    Turns = _currentGameTurns.Select(t => new GameTurn
                    {
                        TurnIndex = t.TurnIndex,
                        Type = GameTurnType.Ordered,
                        PlayerUid = t.Author,
                        Payload = string.IsNullOrEmpty(t.Payload) ? null!
                            : Newtonsoft.Json.Linq.JToken.Parse(t.Payload)
                    }).ToList()
                };
            }
            return saved;
        }


        Task IGameSession.SendActivateTable() => _lobbyInGame.SendActivateTable();

        Task IGameSession.SendAllocatePlayers(List<AllocatedPlayer> allocated)
            => _lobbyInGame.SendAllocatePlayers(allocated);

        // The caller supplies which user uids may be allocated.
        Task IGameSession.SendAllocatePlayers(List<AllocatedPlayer> allocated, IReadOnlyCollection<string> knownUserUids)
            => _lobbyInGame.SendAllocatePlayers(allocated, knownUserUids);

        Task<List<ITableInfo>> IGameSession.ListTables() => _lobbyInGame.ListTables();

        /// <summary>
        /// The channel is closed first. The re-drive flag is cleared and the latch lowered before
        /// awaiting lobby disposal, so held submits resume at once instead of waiting out the
        /// deadline. Timers, the lobby and the plugin host are then disposed, and finally every
        /// callback and the engine reference are dropped.
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            _eventChannel.Writer.TryComplete();
            // Release a parked recovery hold before waiting on teardown.
            _redriveQueued = false;
            EndRecoveryLatch("engine disposed");
            _turnTimers?.Dispose();
            if (_lobbyInGame is not null)
                await ((IAsyncDisposable)_lobbyInGame).DisposeAsync();

            if (_pluginHost is IDisposable disposableHost)
                disposableHost.Dispose();

            // Drop surface and engine callbacks so they do not keep the
            // session graph alive.
            _relay.Surface = null;
            _tableActivation = null;
            _gameEnded = null;
            _showPlayers = null;
            _enterState = null;
            _itIsYourTurn = null;
            _clicli = null;
            _playersChanged = null;
            _gameTurnsUpdated = null;
            _gameActionAccepted = null;
            _turnSubmitted = null;
            _gameStateUpdated = null;
            _gameResetDetected = null;
            _playfieldVersionDetected = null;
            _historyDivergenceDetected = null;
            _recoveryActivityChanged = null;
            _switchTableDetected = null;
            _tableGone = null;
            _tableSwapped = null;
            // After this, read members return defaults and members that require the engine throw.
            _ruleEngineInternalAPI = null;
        }
    }
}
