using System;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using Newtonsoft.Json;

namespace lanrovel.plugins.ruleengine;

/// <summary>
/// Authors LOCAL turns — the outbound half of the shared-turn-stream model. Turn bytes are
/// serialized by <see cref="TurnPayloadJson"/>, the local ledger is advanced under the turn-stream
/// monitor (DORROVAN-1045: composing and appending are two scripting round trips, and an inbound turn can
/// append between them — reusing <c>Count</c> as the next position would duplicate the index and
/// diverge this client's ledger from every other client), and the wire send is standalone because
/// choosing to send is the local author's exclusive responsibility. A rejected move is NOT rolled
/// back. ManipulationCommands are retried a bounded number of times: if every attempt is rejected,
/// the command is removed from the local ledger and other clients will not replay it.
/// </summary>
internal sealed class TurnSubmitter
{
    /// <summary>
    /// Readonly dependencies; the constructor null-checks every one of them except the adapter.
    /// </summary>
    private readonly IRuleEngineUpdates _adapter;
    private readonly TurnLedger _ledger;
    private readonly SeatRoster _seats;
    private readonly EngineDiagnostics _diagnostics;
    private readonly ISystemUtils _systemUtils;
    private readonly Func<bool> _isGameOver;
    private readonly bool _skipGameOverReport;
    /// <summary>
    /// Supplied from outside so that this class and the turn-stream thread lock the very same
    /// instance; a private lock here would not keep out inbound appends.
    /// </summary>
    private readonly object _turnStreamLock;
    private readonly Action<Rule_Engine_GameTurn, int> _onRecorded;

    /// <summary>
    /// Reports a recorded own turn to the engine without ever failing the submit: this runs after
    /// the turn is recorded, so a bookkeeping fault here must not surface as a failed submit.
    /// </summary>
    private void Recorded(Rule_Engine_GameTurn turn)
    {
        // Called outside the turn-stream lock, after the turn is already in the ledger, so an
        // exception here cannot undo the append.
        try
        {
            _onRecorded(turn, turn.TurnIndex);
        }
        catch (Exception ex)
        {
            Log($"[TurnTimers] reading the timers after own turn {turn.TurnIndex} threw: {ex.Message}",
                1);
        }
    }

    public TurnSubmitter(
        IRuleEngineUpdates adapter,
        TurnLedger ledger,
        SeatRoster seats,
        EngineDiagnostics diagnostics,
        ISystemUtils systemUtils,
        Func<bool> isGameOver,
        bool skipGameOverReport,
        object turnStreamLock,
        Action<Rule_Engine_GameTurn, int> onRecorded)
    {
        _onRecorded = onRecorded ?? throw new ArgumentNullException(nameof(onRecorded));
        _adapter = adapter;
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
        _isGameOver = isGameOver ?? throw new ArgumentNullException(nameof(isGameOver));
        _skipGameOverReport = skipGameOverReport;
        _turnStreamLock = turnStreamLock ?? throw new ArgumentNullException(nameof(turnStreamLock));
    }

    private void Log(string message, int level = 3,
        [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
        [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        _systemUtils.LogConsolePrintWithCaller(message, level, memberName, filePath, lineNumber, _seats.MyLoggingName());
    }

    /// <summary>
    /// Records the move in the local ledger before sending it. If the send throws, the exception
    /// reaches the caller but the ledger entry stays.
    /// </summary>
    public async Task SubmitMoveAsync(MoveBase move)
    {
        var payload = TurnPayloadJson.Serialize(move);
        // The wire form deliberately carries the server's (-1) sentinel rather than our local
        // position: the server is the single authority that assigns indexes.
        var wireTurn = new REStandaloneTurn(payload, _seats.MyUid);
        Rule_Engine_GameTurn recorded;
        lock (_turnStreamLock)
        {
            // The position must be taken and the turn appended under one lock hold: between a
            // separate index read and an append, the turn-stream thread can advance the ledger
            // and both would claim the same index (DORROVAN-1045).
            recorded = _ledger.AppendOwnRecord(payload, _seats.MyUid);
        }
        // Runs after the lock is released, so the index traced is the one assigned under the lock,
        // even if inbound turns have been appended since.
        _diagnostics.TraceStateDigest("own", recorded.TurnIndex);
        Recorded(recorded);

        Log($"Added to validatedTurns (count now {_ledger.Count})", 4);

        // Awaited, so the game-over check below only runs once the send has completed without
        // throwing.
        await _adapter.SendServerMove(wireTurn);

        // When set, this method neither checks nor reports game over; the report is left to
        // whoever set the flag.
        if (_skipGameOverReport)
        {
            return;
        }

        // Checked only after the move is sent, so the server receives the final move before the
        // game-over report.
        if (_isGameOver())
        {
            await _adapter.SendServerGameOver();
        }
    }

    public void SubmitEditCommand(string command)
    {
        // Base64 turns arbitrary command text into plain ASCII, so quotes or newlines in it cannot
        // disturb the outer JSON.
        string base64Definition = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(command));
        var editCommand = new
        {
            Type = "EditCommand",
            CommandGuid = GenerateCommandGuid(),
            Author = _seats.MyUid,
            Timestamp = DateTime.Now,
            CommandData = base64Definition
        };
        var payload = JsonConvert.SerializeObject(editCommand);
        var wireTurn = new REStandaloneTurn(payload, _seats.MyUid);

        Log($"EDITCMD_FLOW Created EditCommand turn with GUID: {editCommand.CommandGuid}", 4);
        Log($"EDITCMD_FLOW Current validatedTurns count before add: {_ledger.Count}", 4);

        Rule_Engine_GameTurn recorded;
        lock (_turnStreamLock)
        {
            // DORROVAN-1045: see SubmitMoveAsync — position and append under one lock hold.
            recorded = new Rule_Engine_GameTurn(_ledger.Count, editCommand.CommandGuid, payload, _seats.MyUid);
            _ledger.Append(recorded);
        }

        Log($"EDITCMD_FLOW Added EditCommand to validatedTurns, new count: {_ledger.Count}", 4);
        _diagnostics.TraceStateDigest("own", recorded.TurnIndex);
        Recorded(recorded);

        // Not awaited: this method returns before the server answers, and an edit command that
        // fails here gets no retry.
        _adapter.SendServerMove(wireTurn);
        Log($"EDITCMD_FLOW EditCommand submitted to server with GUID: {editCommand.CommandGuid}", 4);
    }

    private string GenerateCommandGuid()
    {
        // Prefix is at most the first 8 characters of the uid, or of "Unknown" when it is null. A
        // uid "ab12" gives "ab12_EditCmd_" followed by 32 hex digits.
        string safeUser = (_seats.MyUid ?? "Unknown").Substring(0, Math.Min(8, (_seats.MyUid ?? "Unknown").Length));
        return $"{safeUser}_EditCmd_{Guid.NewGuid():N}";
    }

    public void SubmitManipulation(ManipulationCommand command)
    {
        try
        {
            // Set before serialising, so the inner command and the outer wrapper carry the same
            // GUID.
            command.CommandGuid = Guid.NewGuid().ToString();
            command.Timestamp = DateTime.Now.ToString("o");

            // Auto writes a $type field wherever the runtime type differs from the declared one,
            // so a derived command can be read back as its own type.
            var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            var commandJson = JsonConvert.SerializeObject(command, jsonSettings);
            var base64Command = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(commandJson));

            var wrappedCommand = new
            {
                Type = "ManipulationCommand",
                CommandGuid = command.CommandGuid,
                Author = _seats.MyUid,
                Timestamp = DateTime.Now,
                CommandData = base64Command
            };

            var payload = JsonConvert.SerializeObject(wrappedCommand);
            var wireTurn = new REStandaloneTurn(payload, _seats.MyUid);

            Log("Submitting ManipulationCommand " + command.FunctionUID + " with GUID: " + command.CommandGuid, 4);

            Rule_Engine_GameTurn recorded;
            lock (_turnStreamLock)
            {
                // DORROVAN-1045: see SubmitMoveAsync — position and append under one lock hold.
                recorded = new Rule_Engine_GameTurn(_ledger.Count, command.CommandGuid, payload, _seats.MyUid);
                _ledger.Append(recorded);
            }

            Log($"Added to validatedTurns (count now {_ledger.Count})", 4);
            _diagnostics.TraceStateDigest("own", recorded.TurnIndex);
            Recorded(recorded);

            // Discarded task: the sends and retries run in the background, and this method returns
            // as soon as the local append is done.
            _ = SubmitManipulationTurnWithRetryAsync(wireTurn, recorded, command.FunctionUID);
        }
        catch (Exception ex)
        {
            // Any failure while building or recording is only logged; the caller is never told.
            Log("Exception: " + ex.Message, 1);
        }
    }

    /// <summary>
    /// Submits a manipulation turn, retrying if the server rejects it.
    ///
    /// Why this exists: ManipulationCommands were fire-and-forget — they were added to the local
    /// ledger and sent to the server without any loop. If the server rejected the turn
    /// (RESULT_TURN_CHANGED_UP, Code=11, during live multi-client play), the command was silently
    /// lost: no retry, no re-application, no error shown. This affected function manipulations,
    /// virtual link add, link delete, and edge property changes — everything that did NOT go
    /// through the EditCommand path.
    ///
    /// The retry removes the rejected copy, briefly pauses so the scripting background thread can
    /// pull any newly-accepted standalone turns, recomputes the position, re-appends, and
    /// resubmits. A fresh wire turn is built per attempt (the server retains in-flight turn
    /// handles after a reject, so a reused handle would be treated as a duplicate of the rejected
    /// turn). Bounded attempts prevent hanging the UI if the server refuses permanently.
    /// </summary>
    private async Task SubmitManipulationTurnWithRetryAsync(REStandaloneTurn wireTurn, Rule_Engine_GameTurn localTurn, string functionUid)
    {
        const int maxAttempts = 5;
        int attempt = 1;
        // The first attempt reuses the wire turn built by the caller; each later attempt uses a
        // freshly built one.
        while (attempt <= maxAttempts)
        {
            try
            {
                await _adapter.SendServerMove(wireTurn);
                if (attempt > 1)
                {
                    Log($"ManipulationCommand {functionUid} accepted on retry attempt {attempt} at index {localTurn.TurnIndex}");
                }
                return;
            }
            catch (Exception ex)
            {
                Log($"ManipulationCommand {functionUid} submit attempt {attempt} rejected: {ex.Message}", 2);
                lock (_turnStreamLock)
                {
                    _ledger.Remove(localTurn);
                }
                // Give the scripting background thread a moment to pull any newly-accepted
                // standalone turns and expand the host game's action history before we compute
                // the next position — otherwise we would replay the same stale count and the
                // server would reject us again.
                await Task.Delay(250 * attempt);
                lock (_turnStreamLock)
                {
                    // The TurnId, payload and author are kept, so only the position changes from
                    // one attempt to the next.
                    localTurn = new Rule_Engine_GameTurn(_ledger.Count, localTurn.TurnId, localTurn.Payload, localTurn.Author);
                    _ledger.Append(localTurn);
                }
                // Fresh wire handle every attempt — see the method comment.
                wireTurn = new REStandaloneTurn(-1, localTurn.Payload, localTurn.Author);
                attempt++;
            }
        }
        // If we get here, the command is still not going to take. Leave it out of the local
        // ledger so we don't claim to have applied something the rest of the game doesn't see.
        lock (_turnStreamLock)
        {
            // Removes the copy re-appended after the last rejection, so no copy of a command that
            // was never accepted stays in the ledger.
            _ledger.Remove(localTurn);
        }
        Log($"ManipulationCommand {functionUid} could NOT be submitted after {maxAttempts} attempts — this manipulation is missing from the shared turn stream; other clients will not replay it", 1);
    }
}
