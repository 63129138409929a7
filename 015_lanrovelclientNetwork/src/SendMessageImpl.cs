/*
 * Turns each ISendMessage call into a protocol message and sends it over the shared IBgWebSocket.
 * Open, join, end, score, swap and play use SendRequestAndWaitAsync, so their tasks complete only
 * when a reply with the request's Guid arrives or the wait fails. The other calls are sent without
 * waiting and complete once the socket accepts the message. Only Play inspects the reply; the
 * other awaited calls discard it.
 */
using Microsoft.Extensions.Logging;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.WsMessages;

namespace lanrovel.client.Network;

internal sealed class SendMessageImpl : ISendMessage
{
    private readonly IBgWebSocket _bgWebSocket;
    private readonly ILogger _logger;
    /// <summary>
    /// All request-style calls share this fixed 35-second wait. No CancellationToken is passed, so
    /// callers cannot cut a wait short through these methods.
    /// </summary>
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(35);

    public SendMessageImpl(IBgWebSocket bgWebSocket, ILogger logger)
    {
        _bgWebSocket = bgWebSocket;
        _logger = logger;
    }

    async Task ISendMessage.OpenTable(GameTable gameTable, GamePlayer gamePlayer)
    {
        var msg = new OpenTableMessage { Table = gameTable, Player = gamePlayer };
        // The reply's content is ignored, but awaiting it means the task completes only after the
        // server answers and faults if the wait faults.
        await _bgWebSocket.SendRequestAndWaitAsync(msg, _timeout);
    }

    async Task ISendMessage.JoinTable(GamePlayer gamePlayer)
    {
        var msg = new JoinTableMessage(gamePlayer);
        await _bgWebSocket.SendRequestAndWaitAsync(msg, _timeout);
    }

    async Task ISendMessage.LeaveTable()
    {
        var msg = new LeaveTableMessage();
        // LeaveTable does not wait for a reply, so its task completing says nothing about whether
        // the server acted on it.
        await _bgWebSocket.SendMessageAsync(msg);
    }

    async Task ISendMessage.EndTable(List<GameScore> scores)
    {
        var msg = new EndTableMessage { Scores = scores };
        await _bgWebSocket.SendRequestAndWaitAsync(msg, _timeout);
    }

    async Task ISendMessage.TableScore(List<GameScore> scores)
    {
        var msg = new TableScoreMessage { Scores = scores };
        await _bgWebSocket.SendRequestAndWaitAsync(msg, _timeout);
    }

    async Task ISendMessage.TableSwap(GameTable nextTable)
    {
        var msg = new TableSwapMessage { Table = nextTable };
        await _bgWebSocket.SendRequestAndWaitAsync(msg, _timeout);
    }

    async Task<PlayResponse> ISendMessage.Play(string type, int turnIndex, object payload)
    {
        var msg = new PlayMessage { Type = type, TurnIndex = turnIndex, Payload = payload };
        GuidMessage response = await _bgWebSocket.SendRequestAndWaitAsync(msg, _timeout);
        switch (response)
        {
            case PlayNotif ntf:
                // Guard against silent success with null Payload — a server that echoed a successful
                // PlayNotif without a payload would otherwise hand the caller a "valid" response carrying
                // nothing usable downstream. Reject explicitly so someone notices.
                if (ntf.Payload == null)
                    throw new Exception($"PlayNotif Payload is null for turnIndex {ntf.TurnIndex} (player {ntf.PlayerUid}); rejecting to surface protocol/serialization issue");
                return new ValidPlayResponse(ntf.Payload, ntf.TurnIndex, ntf.Guid, ntf.PlayerUid);
            // Only this error code becomes a returned value rather than an exception. Example: the
            // caller sends turnIndex 7 while the server expects 5, giving a RejectedPlayResponse
            // with TurnIndex 7 and ExpectedTurnIndex 5.
            case ErrorResponse error when error.Code == "TurnOrderMismatch":
                var p = TurnOrderMismatchParams.Parse(error.Params);
                // An incomplete parse is only logged; the rejection is still returned with
                // whatever values Parse produced.
                if (!p.IsComplete)
                    _logger.LogError("TurnOrderMismatch params malformed — degrading to ExpectedTurnIndex={ExpectedTurnIndex}; recovery falls to the full-resync lane. Server message: {Message}", p.ExpectedTurnIndex, error.Message);
                // Payload and TurnIndex come from the caller's own arguments, not from the server;
                // TurnUid is the error reply's Guid.
                return new RejectedPlayResponse(payload, turnIndex, response.Guid, p.PlayerUid, p.ExpectedTurnIndex);
            case ErrorResponse error:
                // Every other error code is raised as ErrorResponseException so callers can branch
                // on Code.
                throw new ErrorResponseException(error.Code, error.Message);
            default:
                throw new Exception("Unexpected response type: " + response.GetType().Name);
        }
    }

    async Task ISendMessage.CliCli(string cType, string cPayload, string to)
    {
        var msg = new CliCliMessage { CType = cType, CPayload = cPayload, To = to };
        await _bgWebSocket.SendMessageAsync(msg);
    }

    async Task ISendMessage.QueryState()
    {
        var msg = new QueryStateMessage();
        // QueryState is sent without waiting, so this method returns no state to the caller.
        await _bgWebSocket.SendMessageAsync(msg);
    }

    async Task ISendMessage.ActivateTable()
    {
        var msg = new ActivateTableMessage();
        await _bgWebSocket.SendMessageAsync(msg);
    }

    async Task ISendMessage.AcceptPlayer(string playerUid)
    {
        var msg = new AcceptPlayerMessage { PlayerUid = playerUid };
        await _bgWebSocket.SendMessageAsync(msg);
    }

    async Task ISendMessage.AllocatePlayers(List<AllocatedPlayer> allocated)
    {
        // The two AllocatePlayers overloads differ only in whether known user uids are passed to
        // the message constructor.
        await _bgWebSocket.SendMessageAsync(new AllocatePlayersMessage(allocated));
    }

    async Task ISendMessage.AllocatePlayers(List<AllocatedPlayer> allocated, IReadOnlyCollection<string> knownUserUids)
    {
        await _bgWebSocket.SendMessageAsync(new AllocatePlayersMessage(allocated, knownUserUids));
    }
}
