// Stand-in for the tables manager (TablesMgr) and its table runner, not the real servers: the REST
// calls 008's TablesMgrApiImpl makes (create a table, get a table, get its players) and the table
// websocket as 015's BgWebSocketImpl and 001's LobbyInGameImpl speak it (open_table, activate_table,
// play, end, query_state). Each table keeps its players, turns, scores and status, so a finished
// table reads back.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.WsMessages;
using lanrovel.shared.TablesMgr;
using Newtonsoft.Json.Linq;

namespace lanrovel.stubs;

/// <summary>One table: its record, its players and the sockets open on it. Every change and every
/// message sent to its sockets goes through its gate, so they keep one order.</summary>
internal sealed class TableRecord(GameTable table, GamePlayer founder)
{
    public GameTable Table { get; } = table;
    public List<GamePlayer> Players { get; } = [founder];
    public List<WebSocket> Sockets { get; } = [];
    public SemaphoreSlim Gate { get; } = new(1, 1);
}

internal sealed class Tables
{
    private readonly ConcurrentDictionary<string, TableRecord> _tables = new();

    public TableRecord? Find(string uid) => _tables.GetValueOrDefault(uid);

    public void Add(TableRecord record) => _tables[record.Table.Uid] = record;
}

internal static class TablesMgrStandIn
{
    private const string NotActive = "Table is not in 'active' status";

    // The requests a table runner receives.
    private static readonly MessageFactory Requests = new MessageFactory()
        .Register<OpenTableMessage>().Register<ActivateTableMessage>().Register<PlayMessage>()
        .Register<EndTableMessage>().Register<QueryStateMessage>();

    public static void Map(RouteGroupBuilder server, Tables tables, Sessions sessions)
    {
        // The client's table is taken as asked (name, game, playfield, players, seed, capabilities);
        // the server sets its uid, status, creator, times and websocket path, and seats the creator
        // as player 1.
        server.MapPost("tables/new", async (HttpRequest request) =>
        {
            var user = sessions.UserOf(request);
            if (user == null) return StandIns.Error(401, "not signed in");
            var body = await StandIns.ReadBody<TableCreateRequest>(request);
            if (body?.Table == null) return StandIns.Error(400, "no table to create");
            var table = body.Table;
            var now = Sessions.Now();
            table.Uid = (string.IsNullOrEmpty(body.UidPrefix) ? "table" : body.UidPrefix) + "-" + Guid.NewGuid().ToString("N");
            table.Status = StatusType.Created;
            table.CreatorId = user.Uid;
            table.RunnerId = "stand-in";
            table.TablePath = $"ws://{request.Host}/tablerunner/{table.Uid}";
            table.CreatedAt = now;
            table.StartedAt = table.EndedAt = null;
            table.UpdatedAt = now;
            table.GameState = new GameState();
            var founder = new GamePlayer
            {
                Uid = "player-" + Guid.NewGuid().ToString("N"),
                TableUid = table.Uid,
                UserUid = user.Uid,
                Username = user.Username,
                Index = 1,
                LastStatusChange = now,
            };
            tables.Add(new TableRecord(table, founder));
            return StandIns.Reply(new JoinResponse { Table = table, Player = founder });
        });

        // An unknown table is no error: the reply holds no table.
        server.MapGet("table/{uid}", async (HttpRequest request, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var record = tables.Find(uid);
            if (record == null) return StandIns.Reply<GameTable>(null);
            await record.Gate.WaitAsync();
            try { return StandIns.Reply(record.Table); }
            finally { record.Gate.Release(); }
        });

        server.MapGet("tableplayers/{uid}", async (HttpRequest request, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var record = tables.Find(uid);
            if (record == null) return StandIns.Error(404, $"table {uid} not found");
            await record.Gate.WaitAsync();
            try { return StandIns.Reply(record.Players); }
            finally { record.Gate.Release(); }
        });

        server.Map("tablerunner/{uid}", async (HttpContext context, string uid) =>
        {
            var user = sessions.UserOf(context.Request.Query["access_token"].ToString());
            var record = tables.Find(uid);
            if (!context.WebSockets.IsWebSocketRequest || user == null || record == null)
            {
                context.Response.StatusCode = !context.WebSockets.IsWebSocketRequest ? 400 : user == null ? 401 : 404;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RunAsync(record, user, socket);
        });
    }

    /// <summary>Serves one socket until it closes.</summary>
    private static async Task RunAsync(TableRecord record, StandInUser user, WebSocket socket)
    {
        // The socket plays as the user's seat at the table, from its first message on (also after a
        // reconnection).
        await record.Gate.WaitAsync();
        record.Sockets.Add(socket);
        var player = record.Players.Find(p => p.UserUid == user.Uid);
        record.Gate.Release();
        try
        {
            while (await ReceiveAsync(socket) is { } json)
            {
                await record.Gate.WaitAsync();
                try { await HandleAsync(record, player, socket, json); }
                finally { record.Gate.Release(); }
            }
        }
        catch (WebSocketException)
        {
            // The peer went away without a close.
        }
        finally
        {
            await record.Gate.WaitAsync();
            record.Sockets.Remove(socket);
            record.Gate.Release();
        }
    }

    /// <summary>Applies one request of the player to the table (under its gate) and answers it, with
    /// the request's Guid.</summary>
    private static async Task HandleAsync(TableRecord record, GamePlayer? player, WebSocket socket, string json)
    {
        var table = record.Table;
        MessageBase request;
        try
        {
            request = Requests.DeserializeMessage(json)!;
        }
        catch (InvalidOperationException e)
        {
            await SendAsync(socket, Error((string?)JObject.Parse(json)["guid"] ?? "", "UnsupportedMessage", e.Message));
            return;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // Not a JSON object: dropped.
            return;
        }
        var requestGuid = ((GuidMessage)request).Guid;
        if (player == null)
        {
            await SendAsync(socket, Error(requestGuid, "NotSeated", "not a player of this table"));
            return;
        }
        var now = Sessions.Now();
        switch (request)
        {
            case OpenTableMessage open:
                if (open.Player?.Uid != player.Uid || table.Status is StatusType.Ended or StatusType.Cancelled)
                {
                    await SendAsync(socket, Error(requestGuid, "NotSeated",
                        open.Player?.Uid != player.Uid ? "not this user's seat" : $"Table is {table.Status}"));
                    return;
                }
                player.PlayerStatus = PlayerStatuses.Active;
                player.LastStatusChange = now;
                await BroadcastAsync(record, new PlayerJoinedNotif { Guid = requestGuid, Player = player });
                return;

            case ActivateTableMessage:
                if (table.Status != StatusType.Created || table.CreatorId != player.UserUid || !table.HasCapability(CapabilityNames.ClientActivated))
                {
                    await SendAsync(socket, Error(requestGuid, "ActivationRefused",
                        $"only the creator activates a client-activated table, once (it is {table.Status})"));
                    return;
                }
                table.Status = StatusType.Active;
                table.StartedAt = table.UpdatedAt = now;
                await BroadcastAsync(record, new TableActivatedNotif { Guid = requestGuid, Table = table, Players = record.Players });
                return;

            case PlayMessage play:
                var expected = table.GameState.GetExpectedTurnIndex();
                if (table.Status != StatusType.Active)
                    await SendAsync(socket, Error(requestGuid, "TableNotActive", NotActive));
                else if (play.TurnIndex != expected)
                    await SendAsync(socket, Error(requestGuid, TurnOrderMismatchParams.Code,
                        $"turn {play.TurnIndex} sent, turn {expected} expected",
                        new TurnOrderMismatchParams(expected, play.TurnIndex, player.Uid).ToParams()));
                else if (play.Payload == null)
                    await SendAsync(socket, Error(requestGuid, "NoPayload", "a turn needs a payload"));
                else
                {
                    var turn = new GameTurn
                    {
                        Type = play.Type, TurnIndex = play.TurnIndex, PlayerUid = player.Uid, Payload = play.Payload,
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    };
                    table.GameState.AddTurn(turn);
                    table.UpdatedAt = now;
                    await BroadcastAsync(record, new PlayNotif
                    {
                        Guid = requestGuid, PlayerUid = turn.PlayerUid, Type = turn.Type, TurnIndex = turn.TurnIndex,
                        Payload = turn.Payload, Timestamp = turn.Timestamp,
                    });
                }
                return;

            case EndTableMessage end:
                if (table.Status != StatusType.Active)
                {
                    await SendAsync(socket, Error(requestGuid, "TableNotActive", NotActive));
                    return;
                }
                table.Status = StatusType.Ended;
                table.EndedAt = table.UpdatedAt = now;
                table.GameState.SetScores(end.Scores ?? []);
                await BroadcastAsync(record, new TableEndedNotif { Guid = requestGuid, PlayerUid = player.Uid, Scores = table.GameState.Scores });
                // An ended table is over: its sockets are closed with the reason the clients take as final.
                foreach (var open in record.Sockets.Where(s => s.State == WebSocketState.Open))
                    await open.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Table ended", CancellationToken.None);
                return;

            case QueryStateMessage:
                await SendAsync(socket, new FullStateNotif { Guid = requestGuid, Table = table, Players = record.Players });
                return;
        }
    }

    private static ErrorResponse Error(string guid, string code, string message, Dictionary<string, object>? parameters = null) =>
        new() { Guid = guid, Code = code, Message = message, Params = parameters ?? new() };

    private static async Task BroadcastAsync(TableRecord record, MessageBase message)
    {
        foreach (var socket in record.Sockets.Where(s => s.State == WebSocketState.Open))
            await SendAsync(socket, message);
    }

    private static Task SendAsync(WebSocket socket, MessageBase message) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJson()), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next text message, or null once the socket closes.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
