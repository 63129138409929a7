using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

// Turn authority: folds the server's canonical turn history into the local ledger, verifies
// confirmed-prefix agreement, applies each new turn, and commits or rolls back the attempt.
// Extracted from REng_Core_Server — the behaviour is unchanged.
// ServerTableUpdate runs under the turn-stream lock.
internal sealed class TurnStreamApplier
{
    private readonly TurnLedger _ledger;
    private readonly SeatRoster _seats;
    private readonly TurnPayloadCodec _codec;
    private readonly EngineDiagnostics _diagnostics;
    private readonly RejectionRecovery _recovery;
    private readonly ManipulationPipeline _manipulations;
    private readonly BoardContextFactory _boardContexts;
    private readonly PluginRoster _plugins;
    private readonly Func<GameSession> _session;
    private readonly IRuleEngineUpdates _adapter;
    private readonly IPlaybackEffects _effects;
    private readonly ITurnExecution _executor;
    private readonly ITurnApplyOps _ops;
    private readonly ISystemUtils _systemUtils;
    private readonly Action<DateTime?> _setApplyingTimestamp;
    private readonly object _lock;
    private readonly Action<Rule_Engine_GameTurn, int> _onApplied;

    // A turn that fires post-step manipulations is kept OFF the committed record until those
    // post-steps complete (see ApplyManipulation). A CRASH mid-animation (unhandled exception)
    // leaves that task incomplete forever, so later batches must NOT be applied against the
    // half-finished state or the late post-step would overwrite it. We hold later batches against
    // this task until it resolves, bounded by the local watchdog below.
    private const int DetachedManipulationWatchdogMs = 30000;
    /// <summary>
    /// Holds the last detached manipulation continuation. Null or completed means no later batch
    /// has to wait. It is read outside the lock on the fast path and written by ApplyManipulation
    /// under it.
    /// </summary>
    private Task _detachedManipulation;

    public TurnStreamApplier(TurnLedger ledger, SeatRoster seats, TurnPayloadCodec codec,
        EngineDiagnostics diagnostics, RejectionRecovery recovery,
        ManipulationPipeline manipulations, BoardContextFactory boardContexts, PluginRoster plugins,
        Func<GameSession> session, IRuleEngineUpdates adapter, IPlaybackEffects effects,
        ITurnExecution executor, ITurnApplyOps ops, ISystemUtils systemUtils,
        Action<DateTime?> setApplyingTimestamp, object turnStreamLock, Action<Rule_Engine_GameTurn, int> onApplied)
    {
        _onApplied = onApplied ?? throw new ArgumentNullException(nameof(onApplied));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _recovery = recovery ?? throw new ArgumentNullException(nameof(recovery));
        _manipulations = manipulations ?? throw new ArgumentNullException(nameof(manipulations));
        _boardContexts = boardContexts ?? throw new ArgumentNullException(nameof(boardContexts));
        _plugins = plugins ?? throw new ArgumentNullException(nameof(plugins));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _adapter = adapter;
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _ops = ops ?? throw new ArgumentNullException(nameof(ops));
        _systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
        _setApplyingTimestamp = setApplyingTimestamp ?? throw new ArgumentNullException(nameof(setApplyingTimestamp));
        _lock = turnStreamLock ?? throw new ArgumentNullException(nameof(turnStreamLock));
    }

    private StateV2 State => _session()?.State;

    private StateV2 RequireState() => State
        ?? throw new InvalidOperationException("gameStateV2 is not initialized; call REng_GameState_Initialize first");

    private ICardLocationManagerV2 RequireCards() => _session()?.Cards
        ?? throw new InvalidOperationException("cardLocationManagerV2 is not initialized");

    private void Log(string message, int level = 3,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        _systemUtils.LogConsolePrintWithCaller(message, level, memberName, filePath, lineNumber,
            _seats.MyLoggingName());
    }

    public void ResetHistory()
    {
        lock (_lock) _ledger.Reset();
    }

    public void UpdateSeats(List<Rule_Engine_Player> players)
    {
        if (players == null || players.Count == 0) return;
        lock (_lock) _seats.Update(players);
        Log($"[UpdatePlayers] Engine roster refreshed: {string.Join(", ", players.Select(p => $"{p.Name}#{p.PlayerIndex}"))}");
    }

    // Synchronous by contract with the IEngine_Core_Server interface.
    public bool HasInFlightOwnRecord(string payload)
    {
        lock (_lock) return _ledger.HasInFlightOwnRecord(payload, _seats.MyUid);
    }

    public bool OutboundTurnRecorded(string payload)
    {
        lock (_lock) return _ledger.ContainsOwnPayload(payload, _seats.MyUid);
    }

    // If a manipulation is still animating from this very turn's detached continuation, applying a
    // later batch now would compute against a half-manipulated state; the continuation's
    // downstream actions on a stale state would overwrite the latest committed state and strand
    // this client one state-version behind while it still advances the turn. Defer instead: once
    // the animation resolves, replay the identical batch so it is evaluated coherently against
    // the real committed state. Always defers once the detached task is in flight.
    //
    // The watchdog below bounds this on the (unlikely) chance the detached task never resolves.
    private bool DeferBehindDetachedManipulation(List<Rule_Engine_GameTurn> receivedTurns, int applyFromIndex)
    {
        // This is copied to a local so the completion check, the watchdog and the ReferenceEquals
        // guard all look at the same task, even if a newer one replaces the field meanwhile.
        var pendingDetached = _detachedManipulation;
        if (pendingDetached == null || pendingDetached.IsCompleted)
            return false;

        Log($"[REng_Core_Server] ServerTableUpdate deferred ({receivedTurns?.Count ?? 0} turns) — a detached manipulation is still animating");
        // Capture the exact batch+offset (the deferred replay must apply precisely what the
        // caller asked for).
        var deferredTurns = receivedTurns;
        // Whichever finishes first wins: the manipulation, or the 30000 ms delay. The replay runs
        // on the thread pool, not on the caller's thread.
        Task.WhenAny(pendingDetached, Task.Delay(DetachedManipulationWatchdogMs)).ContinueWith(_ =>
        {
            if (!pendingDetached.IsCompleted)
            {
                // Pathological hang — unblock the game rather than deadlock forever. The deferred
                // batch is then applied against a possibly still-mid-manipulation state. Clear the
                // stale reference so the game is no longer treated as busy. ReferenceEquals-guarded
                // so a newer detached task is left in place.
                Log($"[REng_Core_Server] WATCHDOG: detached manipulation still incomplete after {DetachedManipulationWatchdogMs}ms — applying the deferred batch ({deferredTurns?.Count ?? 0} turns) against a possibly mid-manipulation state", 1);
                // A newer detached task may have been stored since this deferral began. Only the
                // reference captured here is cleared, so the newer one still holds back later
                // batches.
                if (ReferenceEquals(_detachedManipulation, pendingDetached))
                    _detachedManipulation = null;
            }
            // This re-enters through the public overload, which takes the lock itself. If another
            // detached task is live by then, the batch is deferred again rather than applied.
            ServerTableUpdate(deferredTurns, applyFromIndex);
        }, TaskScheduler.Default);
        return true;
    }

    public void ServerTableUpdate(List<Rule_Engine_GameTurn> receivedTurns)
    {
        ServerTableUpdate(receivedTurns, 0);
    }

    // applyFromIndex: the reset boundary (idx+1 of the latest GameReset in this batch; 0 = no
    // reset). Turns below it are recorded untouched — verified as a prefix like any other — and
    // never FSM-applied. The GameReset turn itself is index applyFromIndex-1: the boundary aligns
    // every client's history so their hashes match afterwards.
    public void ServerTableUpdate(List<Rule_Engine_GameTurn> receivedTurns, int applyFromIndex)
    {
        // This fast path runs without the lock, so a batch arriving mid-animation returns straight
        // away instead of waiting on the lock.
        if (DeferBehindDetachedManipulation(receivedTurns, applyFromIndex))
            return;

        lock (_lock)
        {
            // Re-check under the turn lock: a new detached continuation may have started between
            // the fast-path above and this lock. Failing to defer would fall through to apply over
            // a half-manipulated state.
            if (DeferBehindDetachedManipulation(receivedTurns, applyFromIndex))
                return;

            if (applyFromIndex > 0)
            {
                // The reset boundary is recorded before any prefix comparison, so the ledger knows
                // where the game restarted for this batch.
                _ledger.MarkGameStart(applyFromIndex);
            }

            if (receivedTurns != null)
            {
                var receivedCount = receivedTurns.Count;
                // This is negative when the local optimistic tail is ahead of the server, for
                // example received 3 and local 5 gives -2.
                var newCount = receivedCount - _ledger.Count;
                System.Console.WriteLine(
                    $"[FSM_TRACE] BATCH user={_diagnostics.ShortUid(_seats.MyUid)} received={receivedCount} local={_ledger.Count} new={newCount}");

                Log($" (UserId:{_seats.MyUid}) ServerTableUpdate received {receivedCount} turns from server", 4);

                var serverCount = receivedTurns.Count;
                var localCount = _ledger.Count;
                Log($" Conflict analysis: Server confirmed {serverCount}, local has {localCount}", 4);

                // All three branches run the same verify-and-advance. Only the logging and its
                // meaning differ: a local tail ahead of the server is kept, while server-ahead and
                // equal-count failures have already raised divergence inside RunVerifyAndAdvance.
                if (serverCount < localCount)
                {
                    Log($" OPTIMISTIC-AHEAD: Server confirmed {serverCount}, local has {localCount} - verifying confirmed prefix, keeping optimistic tail", 4);

                    // The optimistic tail is kept; a confirmed-prefix mismatch waits for the
                    // authoritative re-broadcast.
                    if (!RunVerifyAndAdvance(receivedTurns, applyFromIndex))
                    {
                        Log($" OPTIMISTIC-AHEAD: confirmed-prefix mismatch at {serverCount} turns - awaiting authoritative re-broadcast (no rollback)", 2);
                    }
                }
                else if (serverCount > localCount)
                {
                    Log($" SERVER AHEAD: Server has {serverCount}, local has {localCount} - processing new moves", 4);
                    // A failed verify must be a DIVERGENCE, not a bare WARNING. Here the authority
                    // is ahead and this client could not apply its turns nor record them, so the
                    // client is better off declaring itself diverged and fetching server truth.
                    if (!RunVerifyAndAdvance(receivedTurns, applyFromIndex))
                    {
                        Log($" SERVER AHEAD: failed to apply the server's new moves ({localCount} → {serverCount}) — state divergence raised for a rollback-and-replay rebuild", 2);
                    }
                }
                else
                {
                    Log($" SYNCHRONIZED: Server and local both have {serverCount} moves - verifying consistency", 4);
                    // Equal counts with MISMATCHING turns is a divergence and must not be announced
                    // as a sync.
                    if (!RunVerifyAndAdvance(receivedTurns, applyFromIndex))
                    {
                        Log($" SYNCHRONIZED: consistency check FAILED at {serverCount} turns — state divergence raised for a rollback-and-replay rebuild", 2);
                    }
                }

                Log($" ServerTableUpdate completed - final state: {_ledger.Count} validated turns", 4);
            }
            else
            {
                Log($" ERROR: ServerTableUpdate received bad data", 2);
            }
        }
    }

    // EVERY verify+apply pass runs the detached-manipulation cleanup — not just the tail
    // application loop, because not every pass reaches a timestamp-clearing line (the
    // confirmed-prefix mismatch, the equal/bad-data checks). A still-live continuation must still
    // own applyingTimestamp, so the timestamp is only cleared once no detached task is pending.
    // On failure the failed turn, appended only as uncommitted, is un-recorded so the next legal
    // broadcast can retry it instead of inheriting a poisoned local prefix.
    private bool RunVerifyAndAdvance(List<Rule_Engine_GameTurn> receivedTurns, int applyFromIndex)
    {
        bool synced;
        try
        {
            synced = VerifyAndAdvanceState(receivedTurns, applyFromIndex);
        }
        finally
        {
            // This runs even if the verify throws. While a detached continuation is still live,
            // the timestamp is left for that continuation to clear.
            var pendingDetached = _detachedManipulation;
            if (pendingDetached == null || pendingDetached.IsCompleted)
                _setApplyingTimestamp(null);
        }

        if (!synced)
        {
            // The uncommitted record is rolled back before divergence is checked, so the ledger
            // count in the divergence log is the count after rollback.
            RollBackUncommittedTurnRecord();

            // The turn COUNTS may now read "synchronized" while the BOARD still carries a
            // half-finished state. The divergence outlives the failed batch until the rebuild
            // replays the authoritative tail over a reset state.
            if (!_ledger.IsDiverged)
            {
                Log($"[StateDivergence] Applying the server's history FAILED at local turn {_ledger.Count} of {receivedTurns.Count} — this client's state no longer follows from the shared turn stream. Raising the divergence signal for a rollback-and-replay rebuild from server truth.", 1);
                _ledger.MarkDiverged();
            }
        }

        return synced;
    }

    // With no uncommitted turn staged, the body threw without completing a transition and there
    // is nothing to rewind.
    private void RollBackUncommittedTurnRecord()
    {
        // Null means the failure happened before any turn was staged, such as a prefix mismatch or
        // a pre-apply exception.
        var failedTurn = _ledger.Uncommitted;
        if (failedTurn == null)
            return;

        var failedIndex = _ledger.UncommittedIndex;
        var failedPayload = _diagnostics.ShortPayload(failedTurn.Payload);

        var reconciled = _ledger.RollBackUncommitted();
        Log($"[StateDivergence] Turn {failedIndex} FAILED to apply — " +
            $"un-recorded {reconciled} turn record(s); local ledger back to {_ledger.Count} " +
            $"so the next broadcast re-attempts it instead of reporting SYNCHRONIZED over a " +
            $"board that is missing it. Payload: {failedPayload}", 1);
        // Record the board state as it survives the failure.
        System.Console.WriteLine(
            $"[STATE_CENSUS] failed-turn[{failedIndex}] user={_diagnostics.ShortUid(_seats.MyUid)} {_diagnostics.StateCensus()}");
    }

    // True once this client's state and this batch's authoritative tail are known consistent
    // (applied or treated as already applied). Returns false ONLY on a confirmed-prefix mismatch
    // or a failing transition.
    private bool VerifyAndAdvanceState(List<Rule_Engine_GameTurn> gameTurns, int applyFromIndex = 0, int reconcileDepth = 0)
    {
        try
        {
            Log($"EDITCMD_FLOW Starting verification with {gameTurns.Count} server turns vs {_ledger.Count} local turns", 4);

            // Only the overlap is compared. For example, local 5 and server 3 compares indices 0
            // to 2 and leaves local 3 and 4 as they are.
            var minCount = Math.Min(_ledger.Count, gameTurns.Count);
            Log($"EDITCMD_FLOW Verifying {minCount} existing moves for consistency", 4);

            for (var i = 0; i < minCount; i++)
            {
                if (!_codec.TurnRecordsMatch(_ledger[i], gameTurns[i]))
                {
                    Log(
                        $"Confirmed-prefix mismatch at index {i}: local author='{_ledger[i].Author}' vs server author='{gameTurns[i].Author}'; " +
                        $"local payload={_diagnostics.ShortPayload(_ledger[i].Payload)} server payload={_diagnostics.ShortPayload(gameTurns[i].Payload)}",
                        2);
                    // The authority's order is reconciled in place, which preserves the prefix's
                    // length and everything applied before this index, so the loop reruns from 0
                    // over the corrected ledger rather than continuing past it.
                    // reconcileDepth bounds the recursion to one pass: a reconciled ledger that
                    // still disagrees is a genuine divergence.
                    if (reconcileDepth == 0 && _recovery.TryAdoptServerOrderForDisplacedTail(i, gameTurns))
                    {
                        // The recursion depth is at most 1 because reconcileDepth is 1 on the
                        // retry, so a second mismatch marks divergence instead.
                        return VerifyAndAdvanceState(gameTurns, applyFromIndex, reconcileDepth + 1);
                    }

                    _ledger.MarkDiverged();
                    return false;
                }

                // A matching record is replaced by the server's copy, so the ledger holds the
                // authority's instance of every confirmed turn.
                _ledger.ReplaceAt(i, gameTurns[i]);
            }

            Log("EDITCMD_FLOW All existing moves verified successfully", 4);

            if (gameTurns.Count > _ledger.Count)
            {
                var newMovesCount = gameTurns.Count - _ledger.Count;
                Log($"EDITCMD_FLOW Processing {newMovesCount} new moves from server", 4);

                // This starts at the current ledger count, which equals the server index because
                // the prefix matched. Each turn is staged as uncommitted before it is applied, so
                // a failure can be un-recorded.
                for (var i = _ledger.Count; i < gameTurns.Count; i++)
                {
                    var newTurn = gameTurns[i];
                    _ledger.AppendUncommitted(newTurn);

                    // For example, with applyFromIndex 4, turns 0 to 3 are only recorded and turn
                    // 3 is the GameReset. Turn 4 onward is applied.
                    if (i < applyFromIndex)
                    {
                        // Pre-reset history: recorded so prefix comparison stays structural, but
                        // the FSM must not replay it — the GameReset turn (index applyFromIndex-1)
                        // already restarted the game at turn applyFromIndex, so the states agree.
                        Log($"EDITCMD_FLOW Turn {i} predates the game reset — recorded, not applied", 4);
                        _ledger.CommitUncommitted();
                        continue;
                    }

                    Log($"EDITCMD_FLOW Processing new turn {i}: Author={newTurn.Author}", 4);

                    // The timestamp is set before the apply so that code run during it sees this
                    // turn's time. It is cleared after the loop or by the detached continuation.
                    _setApplyingTimestamp(newTurn.Timestamp);
                    System.Console.WriteLine(
                        $"[FSM_TRACE] BEFORE turn[{i}] author={_diagnostics.ShortUid(newTurn.Author)} payload={_diagnostics.ShortPayload(newTurn.Payload)} state={_diagnostics.SnapshotState()}");

                    // Only the final turn of the batch may detach an animating manipulation.
                    // Earlier turns must complete synchronously.
                    var applyOutcome = ApplyTurn(newTurn, i, i == (gameTurns.Count - 1));
                    if (applyOutcome == ApplyOutcome.Failed)
                    {
                        // The failed turn stays staged as uncommitted. RunVerifyAndAdvance rolls
                        // it back, and the turns after it in the batch are not attempted.
                        return false;
                    }

                    // A DetachedCommitted turn was already committed inside ApplyManipulation.
                    // Committing again, the timer callback and the AFTER trace are all skipped for
                    // it.
                    if (applyOutcome != ApplyOutcome.DetachedCommitted)
                    {
                        _ledger.CommitUncommitted();
                        try
                        {
                            // A committed turn may be a timer start/stop/toggle. Read the
                            // authoritative state now, while the board matches this log position.
                            _onApplied(newTurn, i);
                        }
                        catch (Exception timerFault)
                        {
                            Log($"[TurnTimers] reading the timers after turn {i} threw: {timerFault.Message}", 1);
                        }
                        System.Console.WriteLine(
                            $"[FSM_TRACE] AFTER  turn[{i}] state={_diagnostics.SnapshotState()}");
                        _diagnostics.TraceStateDigest("recv", i);
                    }
                }

                // A detached manipulation's continuation runs on animation completion and owns
                // the timestamp; it clears it itself.
                var pendingDetached = _detachedManipulation;
                // This is the same rule as in RunVerifyAndAdvance: a live detached continuation
                // owns the timestamp.
                if (pendingDetached == null || pendingDetached.IsCompleted)
                    _setApplyingTimestamp(null);
            }
            else
            {
                Log("EDITCMD_FLOW No new moves to process", 4);
            }

            Log("EDITCMD_FLOW Verification completed successfully", 4);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from applying, decoding or the ledger ends as false, which leads to
            // rollback of the staged turn and a divergence mark.
            Log($"EDITCMD_FLOW Exception: {ex}", 2);
            return false;
        }
    }

    /// <summary>
    /// Routes by kind: edit commands and manipulations are checked first, then the payload is
    /// decoded as a move and dispatched by its concrete type. Only Failed stops the batch.
    /// </summary>
    private ApplyOutcome ApplyTurn(Rule_Engine_GameTurn newTurn, int i, bool isLastTurn)
    {
        if (_codec.IsEditCommand(newTurn))
        {
            return ApplyEditCommand(newTurn);
        }

        if (_codec.IsManipulationTurn(newTurn))
        {
            return ApplyManipulation(newTurn, i, isLastTurn);
        }

        Log($"CARD_MOVE_DEBUG Processing card move from server - Turn {i}", 4);
        Log($"CARD_MOVE_DEBUG Raw payload: {newTurn.Payload}", 4);

        var move = _codec.NotationToMove(newTurn.Payload);
        if (move == null)
        {
            // NotationToMove fails CLOSED and says nothing about why. A MoveType int this build
            // does not know means another client has loaded a NEWER engine build and moved on a
            // channel this one cannot decode. Stopping the batch here preserves input order;
            // pretending to "apply nothing" would skip a move the FSM hash already counted.
            bool unknownMoveType = false;
            try
            {
                var typed = JsonConvert.DeserializeObject<MoveBase>(newTurn.Payload);
                // This probe only decides which message is logged. Both paths return Failed. A
                // payload that parses but has a defined MoveType falls to the generic report.
                unknownMoveType = typed != null && !Enum.IsDefined(typeof(MoveTypes), typed.MoveType);
            }
            catch
            {
                // leave unknownMoveType false — keep the generic corrupt-move report
            }

            if (unknownMoveType)
            {
                Log($"Turn {i} uses a NEWER turn type this build does not know — reload the app to keep playing (batch stopped): {newTurn.Payload}", 2);
            }
            else
            {
                Log($"CARD_MOVE_DEBUG Failed to convert move notation: {newTurn.Payload}", 2);
            }
            return ApplyOutcome.Failed; // Stop this batch; apply nothing after the bad move.
        }

        // Case order matters for pattern matching: the more specific move types must come before
        // Move and Mutate so that they are not caught by those cases.
        switch (move)
        {
            case PlayTurn playTurn:
                // A PlayTurn batches several moves and steps under a single committed Turn record.
                return ApplyPlayTurn(playTurn, newTurn) ? ApplyOutcome.Applied : ApplyOutcome.Failed;

            case GameResetMove:
                // Recorded as the history's new origin; the engine layer restarts from it.
                Log($"GameReset turn recorded at index {i} — the engine layer restarts from it");
                return ApplyOutcome.Applied;

            case PlayfieldVersionMove pfv:
                // A catalog-version transition: the explicit, auditable boundary where the whole
                // table changes. Live cards are untouched here; the host reloads the playfield.
                Log($"PlayfieldVersion turn recorded at index {i} — playfield '{pfv.PlayfieldEnvelopeId}' " +
                    $"moves to catalog version {pfv.CatalogVersion}; the host reloads and the engine layer restarts from it");
                return ApplyOutcome.Applied;

            case SwitchTableMove switchTable:
                // State-neutral: no card, container, or player change. The host acts on it, not
                // the engine layer here.
                Log($"SwitchTable turn recorded at index {i} — the game moved to table '{switchTable.NewTableUid}'; the host follows it");
                return ApplyOutcome.Applied;

            case WidgetOpMove widgetOp:
                // Recorded on every replica in server order so turn indices stay aligned.
                RequireState().MovesSinceStart.Add(widgetOp);
                return ApplyOutcome.Applied;

            case AddComponentMove addComponent:
                // A null Component is logged but still counts as Applied, so the batch goes on.
                if (addComponent.Component != null)
                {
                    _ops.ApplyAddComponent(addComponent.Component);
                }
                else
                {
                    Log("AddComponentMove with null Component — skipped", 2);
                }
                return ApplyOutcome.Applied;

            case SettingsMove settingsMove:
                ApplySettings(settingsMove);
                return ApplyOutcome.Applied;

            case SetZonePluginsMove setZonePlugins:
                _ops.ApplySetZonePlugins(setZonePlugins.Address, setZonePlugins.PluginNames);
                return ApplyOutcome.Applied;

            case Move plainMove:
                return ApplyPlainMove(plainMove, newTurn) ? ApplyOutcome.Applied : ApplyOutcome.Failed;

            case Mutate mutate:
                return ApplyMutate(mutate, newTurn) ? ApplyOutcome.Applied : ApplyOutcome.Failed;

            default:
                Log($"CARD_MOVE_DEBUG Unknown move type: {move.GetType()}", 2);
                // An unrecognised decoded type is committed as applied and does not stop the
                // batch.
                return ApplyOutcome.Applied; // Log-only default; not treated as an apply failure.
        }
    }

    private ApplyOutcome ApplyEditCommand(Rule_Engine_GameTurn newTurn)
    {
        Log($"EDITCMD_FLOW Processing EditCommand from server", 4);

        var command = _codec.ExtractAndDecodeEditCommand(newTurn.Payload);
        // A null or empty command fails the turn. Output is capped at the first 50 characters in
        // the log below.
        if (string.IsNullOrEmpty(command))
        {
            Log($"EDITCMD_FLOW Failed to decode EditCommand", 2);
            return ApplyOutcome.Failed;
        }

        Log($"EDITCMD_FLOW CALLING gameController_adapter.ExecuteCommand(command={command.Substring(0, Math.Min(50, command.Length))}..., isUndo=false) - SERVER COMMAND", 4);
        _adapter.ExecuteCommand(command, false);
        Log($"EDITCMD_FLOW COMPLETED gameController_adapter.ExecuteCommand - SERVER COMMAND", 4);

        Log($"EDITCMD_FLOW Successfully executed EditCommand from server", 4);
        return ApplyOutcome.Applied;
    }

    /// <summary>
    /// Applies a decoded manipulation, then runs the card-count and face auto-completes against
    /// snapshots taken before it ran, then syncs state. An animating last turn is committed and
    /// finished on a continuation.
    /// </summary>
    private ApplyOutcome ApplyManipulation(Rule_Engine_GameTurn newTurn, int i, bool isLastTurn)
    {
        Log($"[REng_Core_Server] Processing ManipulationCommand from server - Turn {i}", 4);

        var manipulationCommand = _codec.ExtractAndDecodeManipulationCommand(newTurn.Payload);
        if (manipulationCommand == null)
        {
            Log($"[REng_Core_Server] Failed to decode ManipulationCommand", 2);
            return ApplyOutcome.Failed;
        }

        // The snapshots are taken before execution, so the auto-complete passes can compare
        // against the board as it was before the manipulation.
        var cardCountsForContinuation = _manipulations.SnapshotCardCounts();
        var cardFacesForContinuation = _manipulations.SnapshotCardFaces();

        // Intermediate turns of a batch run at full speed. The LAST turn of a committed SERVER
        // batch stays AWAITED at this client's own pace — a fire-and-forget apply would resolve
        // with the batch's post-steps unrun.
        System.Threading.Tasks.Task<bool> applyTask;
        // A null using target is legal and disposes nothing, so the last turn runs at normal
        // pacing while others run inside the full-speed scope.
        using (isLastTurn ? null : _manipulations.FullSpeedScope())
        {
            applyTask = _manipulations.ExecuteFunctionAsync(manipulationCommand);
        }

        if (!applyTask.IsCompleted)
        {
            if (!isLastTurn)
            {
                // Blocking on an intermediate batch turn's async result would deadlock the single-threaded
                // main thread (on WASM the event loop needs the very thread we'd block). Treat
                // async-incomplete as a failure.
                Log($"[REng_Core_Server] ManipulationCommand {manipulationCommand.FunctionUID} returned an INCOMPLETE task at pacing 0 — async manipulations are not supported in the server-sync path (blocking would deadlock single-threaded WASM). Treating as failed.", 1);
                return ApplyOutcome.Failed;
            }

            // LAST turn: the animation legitimately outlives the drain window. Commit the turn
            // record and detach: only this turn's own post-steps are deferred until the animation
            // settles, and applyingTimestamp stays set until the continuation clears it.
            // DetachedCommitted also makes a LATER batch wait (see the guard at the top of
            // ServerTableUpdate) instead of applying turns against a partially-manipulated state.
            Log($"[REng_Core_Server] ManipulationCommand {manipulationCommand.FunctionUID} is animating (last turn, pacing {_manipulations.CurrentPacingMs}ms) — detaching; post-steps run on completion.");
            // The continuation is stored before the commit below. A batch arriving after this
            // point sees it and is deferred.
            _detachedManipulation = applyTask.ContinueWith(t =>
            {
                // Result is only read when the task did not fault, so this line itself does not
                // rethrow. A failed detached run clears the timestamp but leaves the turn
                // committed.
                if (t.IsFaulted || !t.Result)
                {
                    _setApplyingTimestamp(null);
                    Log($"[REng_Core_Server] DETACHED ManipulationCommand {manipulationCommand.FunctionUID} failed after animating: {(t.IsFaulted ? t.Exception?.GetBaseException().Message : "returned false")}", 1);
                    return;
                }

                _manipulations.RunAutoCompleteAfterManipulation(cardCountsForContinuation);
                _manipulations.RunAutoCompleteAfterFaceChange(cardFacesForContinuation);
                _adapter.SyncGameState_v2(RequireState());
                _setApplyingTimestamp(null);
            }, TaskScheduler.Default);
            // This commits inside ApplyManipulation because the caller skips committing for
            // DetachedCommitted.
            _ledger.CommitUncommitted();
            return ApplyOutcome.DetachedCommitted;
        }

        // Completed synchronously (the common case), so there is no await and no yield point.
        if (!applyTask.GetAwaiter().GetResult())
        {
            Log($"[REng_Core_Server] Failed to execute ManipulationCommand {manipulationCommand.FunctionUID}", 2);
            return ApplyOutcome.Failed;
        }

        Log($"[REng_Core_Server] Successfully executed ManipulationCommand {manipulationCommand.FunctionUID}", 4);

        _manipulations.RunAutoCompleteAfterManipulation(cardCountsForContinuation);
        _manipulations.RunAutoCompleteAfterFaceChange(cardFacesForContinuation);
        _adapter.SyncGameState_v2(RequireState());

        return ApplyOutcome.Applied;
    }

    /// <summary>
    /// Executes the first Move as the primary move, every Mutate, then the follow-up steps. Step
    /// failures are logged without failing the turn. All steps are still sent to playback.
    /// </summary>
    private bool ApplyPlayTurn(PlayTurn playTurn, Rule_Engine_GameTurn newTurn)
    {
        Log($"CARD_MOVE_DEBUG PlayTurn with {playTurn.Moves.Count} moves, {playTurn.Steps?.Count ?? 0} steps", 4);

        // An empty Author counts as this client's own turn, so no reveal normalization happens for
        // it.
        var opponentTurn = !string.IsNullOrEmpty(newTurn.Author) && newTurn.Author != _seats.MyUid;
        var alreadyApplied = false;

        // Idempotency probe: the batch's primary move is the only element whose execution makes
        // its own removal visible to a re-run. If none of its cards remain in the source
        // container, this client has already applied this move and re-running it would silently
        // destroy a card.
        var primaryProbe = playTurn.Moves.FirstOrDefault() as Move;
        // The probe only runs when the first element is a Move with cards and a source. Otherwise
        // alreadyApplied stays false and the primary move executes.
        if (primaryProbe != null
            && primaryProbe.Cards != null && primaryProbe.Cards.Count > 0
            && primaryProbe.Source != null)
        {
            var sourceContainer = RequireState().Containers.FirstOrDefault(c =>
                c.Address.ComponentType == primaryProbe.Source.ComponentType &&
                c.Address.SiteIndex == primaryProbe.Source.ContainerIndex &&
                c.Address.GroupIndex == primaryProbe.Source.GroupIndex &&
                c.Address.SequenceIndex == primaryProbe.Source.SequenceIndex);
            if (sourceContainer != null)
            {
                var srcGuids = sourceContainer.Cards?.Select(c => c.CardGuid).ToHashSet() ?? new HashSet<string>();
                // This is true when none of the move's cards is still in the source. For example,
                // two cards moved with neither left in the source container means skip. A card
                // with a null guid never counts as present.
                alreadyApplied = !primaryProbe.Cards.Any(c => c.CardGuid != null && srcGuids.Contains(c.CardGuid));
            }
        }

        Log($"CARD_MOVE_DEBUG PlayTurn author={(opponentTurn ? "other" : "self")} alreadyApplied={alreadyApplied}", 4);

        var appliedPrimary = false;
        var autoCompleteSteps = new List<AutoCompleteStep>();

        // Only the first Move element is executed. Later Move elements only get the reveal
        // rewrite, while every Mutate element is executed.
        foreach (var move in playTurn.Moves)
        {
            if (move is Move playMove)
            {
                if (opponentTurn && (playMove.MoveType == MoveTypes.RevealForGroup || playMove.MoveType == MoveTypes.LookAtTopCard || playMove.MoveType == MoveTypes.RevealCard))
                {
                    playMove.MoveType = MoveTypes.ViewFace;
                }

                if (!appliedPrimary)
                {
                    if (alreadyApplied)
                    {
                        Log($"CARD_MOVE_DEBUG PlayTurn primary move SKIPPED (already applied — cards have left the source)", 4);
                        appliedPrimary = true;
                    }
                    else
                    {
                        Log($"CARD_MOVE_DEBUG PlayTurn primary move: {playMove.MoveType} ({playMove.Source.GroupIndex},{playMove.Source.SequenceIndex})→({playMove.Destination.GroupIndex},{playMove.Destination.SequenceIndex})", 4);
                        if (!_executor.ExecuteForeignMove(playMove))
                        {
                            Log($"CARD_MOVE_DEBUG PlayTurn primary move failed", 2);
                            return false;
                        }
                        appliedPrimary = true;
                    }
                }
            }
            else if (move is Mutate mutate)
            {
                // Mutates run even when the primary move was judged already applied.
                if (!RequireCards().RuleEngine_Internal_MutateCard(mutate.Before, mutate.After, mutate.Location))
                {
                    Log($"CARD_MOVE_DEBUG PlayTurn mutate failed", 2);
                    return false;
                }
            }
        }

        var anyStepApplied = false;
        // Once the primary move is judged already applied, no step is re-executed either, but
        // every step is still queued for playback.
        var secondaryAlreadyApplied = alreadyApplied;
        if (playTurn.Steps != null)
        {
            foreach (var step in playTurn.Steps)
            {
                autoCompleteSteps.Add(step);

                if (secondaryAlreadyApplied) continue;

                if (step.Type == "move")
                {
                    var stepMove = step.Move as Move;
                    if (stepMove == null) continue;

                    stepMove.MoveType = MoveTypes.AutoComplete;
                    // A step whose cards fail to move is logged and skipped. The turn still counts
                    // as applied.
                    if (RequireCards().RuleEngine_Internal_MoveCards(stepMove.Cards, stepMove.Source, stepMove.Destination) && State != null)
                    {
                        anyStepApplied = true;
                        RequireState().MovesSinceStart.Add(stepMove);

                        // Visual hints are part of the committed batch's authoritative continuation.
                        // Restore them here so gameplay-move auto-sorts/auto-captures drive exactly
                        // the same acrobatics and flights on every client.
                        var postSteps = _ops.CollectVisualHintSteps(stepMove);
                        postSteps.AddRange(_ops.CollectAutoSortSteps(stepMove));
                        autoCompleteSteps.AddRange(postSteps);
                    }
                    else
                    {
                        Log($"CARD_MOVE_DEBUG PlayTurn step move failed", 2);
                    }
                }
                else if (step.Type == "reveal")
                {
                    // Look-at / expose step (kind-discriminated; see RevealStep).
                    if (!RevealStep.TryApply(RequireState(), step, (card, address) =>
                    {
                        _session()?.NoteStateMutation();
                        _adapter.UpdateCardStateV2(card, address);
                    }, out var revealReason))
                    {
                        // A failed reveal marks divergence but does not fail the turn, so the turn
                        // is still committed by the caller.
                        Log($"[StateDivergence] PlayTurn reveal step FAILED to apply — raising the divergence signal for a rebuild from server truth: {revealReason}", 1);
                        _ledger.MarkDiverged();
                    }
                }
            }
        }

        // The card-state refresh and the sync only happen when at least one step moved cards.
        if (anyStepApplied)
        {
            RequireCards().UpdateAllCardStates();
            _adapter.SyncGameState_v2(RequireState());
        }

        _effects.SendPlaybackStream(autoCompleteSteps);
        return true;
    }

    /// <summary>
    /// Records the settings move, then collects dialog-result steps from every playfield
    /// auto-complete plugin and plays them.
    /// </summary>
    private void ApplySettings(SettingsMove settingsMove)
    {
        RequireState().MovesSinceStart.Add(settingsMove);

        var boardContext = _boardContexts.Create();
        var dialogResult = new AutoCompleteResult();

        foreach (var autoplay in _plugins.PlayfieldAutoComplete)
        {
            // Each plugin gets a fresh instance with an empty config, and its steps are added in
            // plugin order.
            var dialogSteps = autoplay.CreateInstance(PluginConfig.Empty).OnDialogResult(boardContext, settingsMove.DialogId, settingsMove.Selections);
            if (dialogSteps?.Steps != null)
            {
                dialogResult.Steps.AddRange(dialogSteps.Steps);
            }
        }

        if (dialogResult.Steps.Count > 0)
        {
            // These effects replay a server turn, so a step that fails here marks this replica diverged.
            var applySyncStates = _effects.ExecuteAutoCompleteEffects(dialogResult, latchDivergenceOnFailure: true);
            _effects.SendPlaybackStream(applySyncStates);
        }
    }

    private bool ApplyPlainMove(Move move, Rule_Engine_GameTurn newTurn)
    {
        // Move types LookAtTopCard, RevealCard and RevealForGroup mark the author's own card in a
        // way that, applied as-is on a peer, corrupts the peer's view. Normalize on receipt of
        // any non-author turn.
        if (move.MoveType == MoveTypes.RevealForGroup || move.MoveType == MoveTypes.LookAtTopCard || move.MoveType == MoveTypes.RevealCard)
        {
            if (!string.IsNullOrEmpty(newTurn.Author) && newTurn.Author != _seats.MyUid)
            {
                move.MoveType = MoveTypes.ViewFace;
            }
        }

        Log($"CARD_MOVE_DEBUG Parsed move - Source: Container={move.Source.ContainerIndex}, Group={move.Source.GroupIndex}, Seq={move.Source.SequenceIndex}, Card={move.Source.CardIndex}", 4);
        Log($"CARD_MOVE_DEBUG Parsed move - Dest: Container={move.Destination.ContainerIndex}, Group={move.Destination.GroupIndex}, Seq={move.Destination.SequenceIndex}, Card={move.Destination.CardIndex}", 4);

        var moveResult = _executor.ExecuteForeignMove(move);
        Log($"CARD_MOVE_DEBUG ExecuteForeignMove result: {moveResult}", 4);

        if (!moveResult)
        {
            Log($"CARD_MOVE_DEBUG Failed to execute move: {newTurn.Payload}", 2);
            return false;
        }

        // Counter moves get an extra adapter MoveCard after the foreign move succeeds.
        if (move.MoveType == MoveTypes.Counter)
        {
            _adapter.MoveCard(move);
        }

        // A scripted plugin action is dispatched to every playfield auto-complete plugin as a
        // button click at the destination address.
        if (move.MoveType == MoveTypes.ScriptedPluginAction)
        {
            var boardContext = _boardContexts.Create();
            var stepResult = new AutoCompleteResult();

            foreach (var autoplay in _plugins.PlayfieldAutoComplete)
            {
                var result = autoplay.CreateInstance(PluginConfig.Empty).OnButtonClick(boardContext, move.Destination.ContainerIndex, move.Destination.GroupIndex, move.Destination.SequenceIndex);
                if (result?.Steps != null)
                {
                    stepResult.Steps.AddRange(result.Steps);
                }
            }

            if (stepResult.Steps.Count > 0)
            {
                var scriptedSync = _effects.ExecuteAutoCompleteEffects(stepResult, latchDivergenceOnFailure: true);
                _effects.SendPlaybackStream(scriptedSync);
            }
        }

        return true;
    }

    /// <summary>
    /// Applies the card mutation, pushes the updated card to the adapter, then reruns face
    /// auto-completes against the faces as they were before the mutation.
    /// </summary>
    private bool ApplyMutate(Mutate mutate, Rule_Engine_GameTurn newTurn)
    {
        Log($"CARD_MOVE_DEBUG Parsed mutate - Location: Container={mutate.Location.ContainerIndex}, Group={mutate.Location.GroupIndex}, Seq={mutate.Location.SequenceIndex}, Card={mutate.Location.CardIndex}", 4);
        Log($"CARD_MOVE_DEBUG Parsed mutate - Before: {mutate.Before.CardGuid}, After: {mutate.After.CardGuid}", 4);

        // See FlipCards: a TargetCardState Mutate can relocate a card carrying a Face change, and the
        // dealt face must outlive the relocation rewrite.
        var cardFaceOverrides = _manipulations.SnapshotCardFaces();

        if (!RequireCards().RuleEngine_Internal_MutateCard(mutate.Before, mutate.After, mutate.Location))
        {
            Log($"CARD_MOVE_DEBUG Failed to mutate card: {newTurn.Payload}", 2);
            return false;
        }

        var destinationContainer = State?.Containers?.FirstOrDefault(c =>
            c.Address.ComponentType == mutate.Location.ComponentType &&
            c.Address.SiteIndex == mutate.Location.ContainerIndex &&
            c.Address.GroupIndex == mutate.Location.GroupIndex &&
            c.Address.SequenceIndex == mutate.Location.SequenceIndex);

        if (destinationContainer != null)
        {
            // The mutated card is looked up at the destination by its new guid. If it is not
            // found, the mutate's After card is sent instead.
            var updatedCard = destinationContainer.Cards?.FirstOrDefault(c => c.CardGuid == mutate.After.CardGuid) ?? mutate.After;
            _adapter.UpdateCardStateV2(updatedCard, destinationContainer.Address);
        }

        _manipulations.RunAutoCompleteAfterFaceChange(cardFaceOverrides);
        return true;
    }

    private enum ApplyOutcome
    {
        Applied,
        Failed,
        DetachedCommitted,
    }
}
