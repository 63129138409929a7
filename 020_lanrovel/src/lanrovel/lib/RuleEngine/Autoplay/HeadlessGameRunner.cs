using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;

namespace lanrovel.lib.RuleEngine.Autoplay;

public sealed class HeadlessGameRunner
{
        /// <summary>The engine's "Autoplay Strategy" / "Autoplay Depth" label groups. Per-seat values from
        /// <see cref="HeadlessRunOptions.SeatStrategies"/>/<see cref="HeadlessRunOptions.SeatDepths"/> are
        /// written into these at label index 0.</summary>
        private const int AutoplayStrategyLabelGroup = 14;
        private const int AutoplayDepthLabelGroup = 20;

        /// <summary>The engine's registered strategies (name-sorted) — the menu a caller picks from.</summary>
        public static IReadOnlyList<string> StrategyNames => StrategyRegistry.Names.ToArray();
        private readonly IRuleEngine _engine;
        private readonly Func<HeadlessFsmSnapshot?> _readFsm;
        private readonly Func<string?>? _dequeueManipulation;
        private readonly string _playerUid;
        private int _manipCounter;
        private int _continuationsRun;

        /// <summary>Plugin-published cross-plugin game state for the current observation point,
        /// memoized until an executed action or manipulation may have changed it.</summary>
        private Dictionary<string, string>? _publicStates;

        public HeadlessGameRunner(IRuleEngine engine, Func<HeadlessFsmSnapshot?> readFsm, Func<string?>? dequeueManipulation = null, string playerUid = "")
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _readFsm = readFsm ?? throw new ArgumentNullException(nameof(readFsm));
            _dequeueManipulation = dequeueManipulation;
            _playerUid = playerUid ?? "";
        }

        public async Task<HeadlessRunResult> RunAsync(HeadlessRunOptions? options = null, CancellationToken ct = default)
        {
            var opts = options ?? new HeadlessRunOptions();
            var isTerminal = opts.IsTerminalPhase ?? DefaultTerminal;
            var result = new HeadlessRunResult();

            ApplySeatSettings(opts);
            // Memoized state from an earlier run on this instance is dropped before the new run
            // starts.
            _publicStates = null;
            _continuationsRun = 0;
            string? lastFsmKey = null;
            int idleTicks = 0;
            int seatTurnsWithoutBoardChange = 0;
            ulong boardBefore = BoardFingerprint();

            // The cap counts both seat actions and continuations, so a run that only drains
            // continuations still stops. Manipulations from the queue are not counted here.
            while (result.ActionsExecuted + _continuationsRun < opts.MaxActions)
            {
                if (ct.IsCancellationRequested) break;

                if (opts.UiYield)
                    await Task.Delay(1);
                else
                    await Task.Yield(); // let async plugin work run

                // Game end is read from the published cross-plugin game state.
                // The stalemate guard ends the run when no card has moved for too many seat turns.
                var verdict = GameVerdicts.Read(PublicStates());
                if (verdict.Over)
                {
                    result.Outcome = verdict.Outcome;
                    result.Disagreement = verdict.Disagreement;
                    // A game can be over without a decided outcome; then ReachedTerminal stays
                    // false and the disagreement is reported instead.
                    result.ReachedTerminal = verdict.Outcome != null;
                    var gameOverSnap = _readFsm();
                    if (gameOverSnap == null) break;
                    var gameOver = gameOverSnap.Value;
                    result.FinalPhase = gameOver.Phase;
                    break;
                }
                // This check runs before reading the FSM, so a board frozen for the configured
                // number of seat turns ends the run even while the engine keeps offering actions.
                if (seatTurnsWithoutBoardChange >= opts.MaxSeatTurnsWithoutBoardChange)
                {
                    result.StuckReason = $"no card moved in {seatTurnsWithoutBoardChange} seat turns" + (verdict.Claims.Count > 0 ? " — " + string.Join("; ", verdict.Claims) : "");
                    var stillSnap = _readFsm();
                    if (stillSnap == null) break;
                    var still = stillSnap.Value;
                    result.FinalPhase = still.Phase;
                    break;
                }

                var snapNullable = _readFsm();
                HeadlessFsmSnapshot snap;
                int player;
                string phase = "";
                string trigger = "";
                if (snapNullable is not null)
                {
                    snap = snapNullable.Value;
                    result.FinalPhase = snap.Phase;
                    // A terminal phase ends the run before any seat is driven in this pass.
                    if (isTerminal(snap.Phase)) { result.ReachedTerminal = true; break; }

                    player = snap.Player;
                    phase = snap.Phase;
                    trigger = snap.Trigger;
                }
                else
                {
                    // No FSM observed (plugin with no FSM): probe the rule-set seats and
                    // let the active seat's rule set claim the decision.
                    player = opts.SeatCount > 0 ? ProbeActiveSeat(opts.SeatCount) : 0;
                }

                // Seat 0 or below means no one is to act.
                if (player <= 0)
                {
                    // Idle point: let any queued manipulation run, else count toward the idle limit.
                    if (await DrainManipulationsAsync(opts, result) > 0) { idleTicks = 0; continue; }
                    if (++idleTicks >= opts.MaxIdleTicks) { NoteStuck(result); break; }
                    continue;
                }

                string fsmKey = $"{phase}|{player}|{trigger}";
                int executedThisSeat = await DriveSeatAsync(player, opts, result);
                result.SeatTurnsDriven++;
                int drained = await DrainManipulationsAsync(opts, result);

                // Board fingerprint: compare the board before vs after this seat turn — catches games
                // that churn the engine but never move a card.
                var boardNow = BoardFingerprint();
                // Only a changed board resets the stall count; the baseline moves forward only
                // then, so small changes that return the board to the same state still count as
                // stalled.
                if (boardNow == boardBefore)
                {
                    seatTurnsWithoutBoardChange++;
                }
                else
                {
                    seatTurnsWithoutBoardChange = 0;
                    boardBefore = boardNow;
                }

                // A seat turn counts as idle only if nothing executed, nothing drained and the
                // phase, seat and trigger match the previous turn; any progress resets the idle
                // counter.
                if (executedThisSeat == 0 && drained == 0 && fsmKey == lastFsmKey)
                {
                    if (++idleTicks >= opts.MaxIdleTicks) { NoteStuck(result); break; }
                    continue;
                }
                idleTicks = 0;
                lastFsmKey = fsmKey;
            }

            // Cap reached without a decisive end: report whatever the published state claims.
            if (!ct.IsCancellationRequested
                && result.ActionsExecuted + _continuationsRun >= opts.MaxActions
                && !result.ReachedTerminal && result.Disagreement == null && result.StuckReason == null)
            {
                var capVerdict = GameVerdicts.Read(PublicStates()).Claims;
                if (capVerdict is { Count: > 0 })
                    result.StuckReason = $"reached the action cap ({opts.MaxActions}) — {string.Join("; ", capVerdict)}";
            }

            return result;
        }

        private void NoteStuck(HeadlessRunResult result)
        {
            var claims = GameVerdicts.Read(PublicStates()).Claims;
            if (claims.Count > 0) result.StuckReason = string.Join("; ", claims);
        }

        /// <summary>Content fingerprint of the board: each container's address, card count,
        /// card guids and face-up bits.</summary>
        private ulong BoardFingerprint()
        {
            // FNV-1a over 64 bits: each value is XORed in, then multiplied by the prime, with
            // overflow wrapping. Containers with a null address are skipped, and -1 and -2 mark a
            // null card list and a null card, so a null still changes the hash.
            const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
            ulong h = offset;
            // unchecked makes the multiply wrap on overflow even in a checked build.
            void Mix(long value) { h = unchecked((h ^ (ulong)value) * prime); }

            var containers = _engine.REng_GetState()?.Containers;
            if (containers is null) return h;
            foreach (var c in containers)
            {
                if (c?.Address is null) continue;
                Mix(c.Address.SiteIndex); Mix(c.Address.GroupIndex); Mix(c.Address.SequenceIndex);
                if (c.Cards is null) { Mix(-1); continue; }
                Mix(c.Cards.Count);
                foreach (var card in c.Cards)
                {
                    if (card is null) { Mix(-2); continue; }
                    var g = card.CardGuid ?? "";
                    for (int i = 0; i < g.Length; i++) Mix(g[i]);
                    // A null face-up flag is hashed as face up, the same as true.
                    Mix(card.IsFaceUp != false ? 1 : 0);
                }
            }
            return h;
        }

        /// <summary>Writes the options' seat strategy/depth overrides into the engine's
        /// Autoplay label groups (index 0).</summary>
        private void ApplySeatSettings(HeadlessRunOptions opts)
        {
            if (opts.SeatStrategies is not null)
                foreach (var (seat, strategyKey) in opts.SeatStrategies)
                    _engine.REng_Input_SetLabelValue(seat, AutoplayStrategyLabelGroup, 0, strategyKey ?? "");
            if (opts.SeatDepths is not null)
                foreach (var (seat, depth) in opts.SeatDepths)
                    _engine.REng_Input_SetLabelValue(seat, AutoplayDepthLabelGroup, 0, depth.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>No FSM to read: a seat is active only if its rule set claims its decision.</summary>
        private int ProbeActiveSeat(int seatCount)
        {
            // Seats are numbered from 1; the lowest seat whose rule set returns an action is taken
            // as active.
            for (int seat = 1; seat <= seatCount; seat++)
                if (_engine.RequestAutoplayAction(seat) is not null) return seat;
            return 0;
        }

        private async Task<int> DriveSeatAsync(int seat, HeadlessRunOptions opts, HeadlessRunResult result)
        {
            int executed = 0;
            // Both limits apply: a per-turn limit, and the run-wide cap checked against seat
            // actions only. Continuations that run later do not shorten this loop.
            for (int iter = 0; iter < opts.MaxActionsPerSeatTurn && result.ActionsExecuted < opts.MaxActions; iter++)
            {
                var action = _engine.RequestAutoplayAction(seat);
                if (action is null) break;
                bool did = await ExecuteAsync(action, seat, result);
                // Cleared before the success check, because a failed action may still have changed
                // published state.
                _publicStates = null; // an executed action may have moved state
                if (!did) break;
                executed++;
                result.ActionsExecuted++;
                opts.OnProgress?.Invoke(result.ActionsExecuted, _engine.DescribeAutoplayProgress());
                if (opts.UiYield) await Task.Delay(1);
            }
            return executed;
        }

        /// <summary>Runs the engine's declared cross-plugin continuations, then drains the
        /// manipulation queue, and returns how many ran.</summary>
        private async Task<int> DrainManipulationsAsync(HeadlessRunOptions opts, HeadlessRunResult result)
        {
            int ran = await RunContinuationsAsync(opts);
            while (_dequeueManipulation is not null)
            {
                var uid = _dequeueManipulation();
                if (uid is null) break;
                await _engine.REng_Core_DoManipulation(new ManipulationCommand
                {
                    CommandGuid = $"hl-manip-{_manipCounter++}", FunctionUID = uid, UserID = _playerUid, Context = "RIGHTCLICK",
                });
                _publicStates = null;
                // The first manipulation past the per-turn limit still runs before the loop stops,
                // so a single call can run up to one more than the limit.
                if (++ran > opts.MaxActionsPerSeatTurn) break;
            }
            return ran;
        }

        /// <summary>Cross-plugin function continuations — runs each declared
        /// <see cref="GameContinuation"/> the published state offers. A function that builds a move
        /// is executed directly and its built move applied; otherwise the command goes through
        /// the manipulation path. Returns how many ran (counted into the run's shared action cap).
        ///
        /// The pending set is re-read after every attempt, so a continuation offered by a previous
        /// one is picked up too. Each continuation key runs once.</summary>
        private async Task<int> RunContinuationsAsync(HeadlessRunOptions opts)
        {
            int ran = 0;
            var done = new HashSet<string>(StringComparer.Ordinal);
            for (int attempt = 0; attempt < opts.MaxActionsPerSeatTurn; attempt++)
            {
                // The state is re-read on every attempt so that continuations offered by earlier
                // ones are seen. The plugin|key pair is marked done before it runs, so a failing
                // continuation is not retried in this call.
                var next = GameContinuations.Read(PublicStates()).FirstOrDefault(c => !done.Contains(c.Plugin + "|" + c.Key));
                if (next is null) break;
                done.Add(next.Plugin + "|" + next.Key);
                var cmd = GameContinuations.Command(next, _playerUid, $"hl-cont-{_manipCounter++}");
                var fn = _engine.REng_GetAvailableManipulations("CONTINUE")
                                .FirstOrDefault(f => f.UID == next.Run);
                bool ok;
                if (fn is not null && fn.BuildsMove)
                {
                    await _engine.REng_ExecuteManipulationDirect(cmd);
                    // A built move is applied only if the direct run set ResultMove; otherwise the
                    // attempt counts as failed.
                    ok = cmd.ResultMove is not null && await _engine.REng_Core_DoMove(cmd.ResultMove);
                }
                else
                    ok = await _engine.REng_Core_DoManipulation(cmd);
                _publicStates = null;
                if (ok)
                {
                    ran++;
                    // Also counted run-wide so the main loop's cap includes continuations.
                    _continuationsRun++;
                }
            }
            return ran;
        }

        /// <summary>Memoized cross-plugin game state for the current observation point
        /// (<see cref="IRuleEngine.REng_GetPluginPublicStates"/>);
        /// callers invalidate by nulling <see cref="_publicStates"/> after anything that can change
        /// them — an executed action or a drained manipulation.</summary>
        private Dictionary<string, string> PublicStates()
            => _publicStates ??= _engine.REng_GetPluginPublicStates();

        private async Task<bool> ExecuteAsync(AutoplayAction action, int seat, HeadlessRunResult result)
        {
            if (action.Kind == AutoplayAction.ActionKind.PlayCard && action.Move is { } m)
            {
                // The component type comes from the move's own addresses, falling back to 1
                // when an address left it at 0.
                int fromObjectType = m.Source is { ComponentType: not 0 } ? m.Source.ComponentType : 1;
                int toObjectType = m.Destination is { ComponentType: not 0 } ? m.Destination.ComponentType : 1;
                var move = new Move
                {
                    Cards = m.Cards,
                    Source = new CardLocation
                    {
                        ComponentType = fromObjectType,
                        ContainerIndex = m.Source?.ContainerIndex ?? 0,
                        GroupIndex = m.Source?.GroupIndex ?? 0,
                        SequenceIndex = m.Source?.SequenceIndex ?? 0,
                        CardIndex = 0,
                    },
                    Destination = new CardLocation
                    {
                        ComponentType = toObjectType,
                        ContainerIndex = m.Destination?.ContainerIndex ?? 0,
                        GroupIndex = m.Destination?.GroupIndex ?? 0,
                        SequenceIndex = m.Destination?.SequenceIndex ?? 0,
                        CardIndex = 0,
                    },
                };
                ((MoveBase)move).MoveType = MoveTypes.Autoplay;
                // A rejected move is not recorded and ends this seat's turn.
                if (!await _engine.REng_Core_DoMove(move)) return false;
                var play = new HeadlessRecordedAction
                {
                    Kind = "play", Seat = seat,
                    SrcSeat = move.Source.ContainerIndex, SrcGroup = move.Source.GroupIndex, SrcSeq = move.Source.SequenceIndex,
                    DstSeat = move.Destination.ContainerIndex, DstGroup = move.Destination.GroupIndex, DstSeq = move.Destination.SequenceIndex,
                };
                if (move.Cards is not null)
                    foreach (var card in move.Cards) play.CardGuids.Add(card.CardGuid);
                result.MoveScript.Add(play);
                return true;
            }
            if (action.Kind == AutoplayAction.ActionKind.ClickButton)
            {
                // A unit's chosen option button, recorded into the move script like any other action.
                await _engine.REng_Input_ButtonClick(action.ButtonContainerIndex, action.ButtonGroupIndex, action.ButtonSequenceIndex);
                // A button click is recorded without checking its result; it always counts as
                // executed.
                result.MoveScript.Add(new HeadlessRecordedAction
                {
                    Kind = "button", Seat = seat,
                    ButtonContainerIndex = action.ButtonContainerIndex,
                    ButtonGroupIndex = action.ButtonGroupIndex,
                    ButtonSequenceIndex = action.ButtonSequenceIndex,
                });
                return true;
            }
            // An empty function uid falls through to return false, which ends the seat turn.
            if (action.Kind == AutoplayAction.ActionKind.RunManipulation && action.FunctionUid.Length > 0)
            {
                // A plugin-owned function run through Core_DoManipulation; the command is built by
                // AutoplayAction.ToManipulationCommand. Recorded, since it mutates the board.
                var cmd = action.ToManipulationCommand(_playerUid, $"hl-act-{_manipCounter++}");
                // A refused manipulation counts as no result.
                if (!await _engine.REng_Core_DoManipulation(cmd)) return false;
                result.MoveScript.Add(new HeadlessRecordedAction
                {
                    Kind = "manipulation", Seat = seat,
                    FunctionUid = action.FunctionUid,
                    ManipulationArgs = new Dictionary<string, string>(action.ManipulationArgs),
                });
                return true;
            }
            // An unknown kind, or a PlayMove with no move, is treated as not executed.
            return false;
        }

        /// <summary>Conservative generic check: a phase whose name contains "Over" is terminal,
        /// unless the caller supplies its own <see cref="HeadlessRunOptions.IsTerminalPhase"/>.</summary>
        private static bool DefaultTerminal(string phase)
            => !string.IsNullOrEmpty(phase) && phase.IndexOf("Over", StringComparison.OrdinalIgnoreCase) >= 0;
}
