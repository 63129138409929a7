using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.WsMessages;
using lanrovel.shared.TablesMgr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace lanrovel.Tests;

public class NetworkTests
{
    /// <summary>
    /// A server on 127.0.0.1: REST requests go to OnHttp, each websocket frame to OnFrame, which
    /// answers through the send function it is given.
    /// </summary>
    private sealed class Loopback : IDisposable
    {
        /// <summary>
        /// One listener serves both REST requests and websocket upgrades under the same prefix.
        /// </summary>
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public string WsUrl => "ws" + Url[4..] + "ws";
        /// <summary>
        /// By default every REST request gets 404; the Tables client test depends on this.
        /// </summary>
        public Func<HttpListenerContext, Task> OnHttp = ctx => { ctx.Response.StatusCode = 404; ctx.Response.Close(); return Task.CompletedTask; };
        /// <summary>
        /// By default incoming frames are ignored.
        /// </summary>
        public Func<JObject, Func<MessageBase, Task>, Task> OnFrame = (_, _) => Task.CompletedTask;

        public Loopback()
        {
            // Binding port 0 lets the OS choose a free port; it is read and released, and then the
            // HttpListener uses it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Accepting runs in the background, so the constructor returns as soon as the listener
            // is up.
            _ = Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and the catch ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                // Each request runs on its own task, so a slow handler does not hold up accepting.
                // OnHttp is read when a request arrives, so tests may set the handlers after
                // constructing the server.
                _ = ctx.Request.IsWebSocketRequest ? Task.Run(() => Serve(ctx)) : Task.Run(() => OnHttp(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            // Accepts the upgrade with no subprotocol.
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            // Each ReceiveAsync result is parsed as one complete JSON message, so the client's
            // messages must fit in this 64 KiB buffer.
            var buffer = new byte[64 * 1024];
            // Serializes with ToJson and sends one complete text message. It is passed to OnFrame,
            // so replies go back on the socket the frame came from.
            Task Send(MessageBase m) =>
                ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJson()), WebSocketMessageType.Text, true, CancellationToken.None);
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                // A close frame from the client is answered with a normal closure, and serving
                // that socket ends.
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    return;
                }
                // The next receive waits for OnFrame to finish, so frames on one socket are
                // handled one at a time and a handler's replies go out in order.
                await OnFrame(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)), Send);
            }
        }

        /// <summary>
        /// Writes the JSON body with the default 200 status and closes the response.
        /// </summary>
        public static async Task Reply(HttpListenerContext ctx, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends AcceptLoop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Registers only logging and the websocket. AddBgWebSocket provides a Func&lt;Uri,
    /// IBgWebSocket&gt; factory, and the socket is opened before it is returned.
    /// </summary>
    private static async Task<IBgWebSocket> OpenSocket(string url)
    {
        var sp = new ServiceCollection().AddLogging().AddBgWebSocket().BuildServiceProvider();
        var socket = sp.GetRequiredService<Func<Uri, IBgWebSocket>>()(new Uri(url));
        await socket.OpenWebsocketAsync();
        return socket;
    }

    [Fact]
    public async Task Play_is_answered_by_the_reply_carrying_its_guid()
    {
        using var server = new Loopback();
        // First a notification with no guid for another player, then one carrying the request's
        // guid. Play has to skip the first and complete on the second.
        server.OnFrame = async (frame, send) =>
        {
            // Someone else's turn first, then the echo of ours.
            await send(new PlayNotif { PlayerUid = "p2", TurnIndex = 0, Payload = "theirs" });
            await send(new PlayNotif { Guid = (string)frame["guid"]!, PlayerUid = "p1", TurnIndex = 0, Payload = "mine" });
        };
        var socket = await OpenSocket(server.WsUrl);
        await using var _ = socket;
        // Wraps the socket in the request/reply API used by Play.
        var send = TableRunnerClientFactory.CreateSendMessage(socket, NullLogger.Instance);

        var result = await send.Play(GameTurnType.Ordered, 0, "mine");

        // The matching reply comes back as a ValidPlayResponse carrying p1 and the payload "mine".
        var valid = Assert.IsType<ValidPlayResponse>(result);
        Assert.Equal("p1", valid.PlayerUid);
        Assert.Equal("mine", valid.Payload);
    }

    [Fact]
    public async Task Play_error_reply_is_a_rejection_for_turn_order_and_a_failure_otherwise()
    {
        using var server = new Loopback();
        server.OnFrame = (frame, send) =>
        {
            // Request fields arrive in snake_case ("turn_index", "guid"). Turn 3 is answered with
            // a turn-order mismatch that expects index 5; any other turn gets a plain error.
            var turn = (int)frame["turn_index"]!;
            return send(turn == 3
                ? new ErrorResponse
                {
                    Guid = (string)frame["guid"]!, Code = TurnOrderMismatchParams.Code,
                    Params = new TurnOrderMismatchParams(5, 3, "p1").ToParams(),
                }
                : new ErrorResponse { Guid = (string)frame["guid"]!, Code = "NotYourTurn", Message = "not your turn" });
        };
        var socket = await OpenSocket(server.WsUrl);
        await using var _ = socket;
        var send = TableRunnerClientFactory.CreateSendMessage(socket, NullLogger.Instance);

        // A turn-order mismatch is returned as a rejection carrying the expected index.
        var rejected = Assert.IsType<RejectedPlayResponse>(await send.Play(GameTurnType.Ordered, 3, "x"));
        Assert.Equal(5, rejected.ExpectedTurnIndex);
        // Any other error code is thrown as ErrorResponseException with that code.
        var error = await Assert.ThrowsAsync<ErrorResponseException>(() => send.Play(GameTurnType.Ordered, 4, "x"));
        Assert.Equal("NotYourTurn", error.Code);
    }

    [Fact]
    public async Task A_message_handler_can_close_the_socket_the_message_came_on()
    {
        using var server = new Loopback();
        // Any frame is answered with a TableEndedNotif.
        server.OnFrame = (_, send) => send(new TableEndedNotif { PlayerUid = "p1" });
        var socket = await OpenSocket(server.WsUrl);
        await using var _ = socket;
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the socket's message handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Closes the socket from inside its own receive handler. The 10-second wait fails the test
        // if that close never finishes.
        socket.MessageReceivedAsync += async _ => { await socket.CloseWebsocketAsync(); closed.TrySetResult(); };

        // This message only exists to make the server reply.
        await socket.SendMessageAsync(new QueryStateMessage());
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(socket.IsConnected);
    }

    [Fact]
    public async Task Tables_client_failures_carry_the_servers_status()
    {
        // The loopback answers every REST request with 404.
        using var server = new Loopback();
        // Supplies the token that the REST client is expected to send as its bearer credential.
        ILoginWrite login = new LoginImpl();
        login.SetAuthenticateResult(new AuthenticateResult("token-1", "alice", "u1"));
        await using var sp = new ServiceCollection().AddLogging().AddSingleton<ILogin>(login)
            .AddTablesMgrClient(server.Url).BuildServiceProvider();
        var api = sp.GetRequiredService<ITablesMgrApi>();

        // Each call throws ApiException whose ErrorCode is the HTTP status, here the default 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.JoinTable("t1"))).ErrorCode);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.SetTableBots("t1", []))).ErrorCode);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.GetTable("t1"))).ErrorCode);
    }

    [Fact]
    public async Task Table_session_goes_from_lobby_to_waiting_players_to_game_on_the_notifications()
    {
        using var server = new Loopback();
        var me = new GamePlayer { Uid = "p1", TableUid = "t1", UserUid = "u1", Username = "alice", Index = 1 };
        // TablePath is the loopback websocket URL, so the session's table socket connects to the
        // same server.
        var table = new GameTable { Uid = "t1", Name = "demo", TablePath = server.WsUrl, NbPlayers = 1 };
        string? bearer = null;
        server.OnHttp = ctx =>
        {
            // Captures the Authorization header for the check at the end.
            bearer = ctx.Request.Headers["Authorization"];
            // Every REST request gets the same join answer, serialized with SnakeSerializer to
            // match the client's field names.
            return Loopback.Reply(ctx, SnakeSerializer.Serialize(new ApiResponse<JoinResponse>
                { Success = true, Data = new JoinResponse { Table = table, Player = me } }));
        };
        // Dispatches on message_type. The reply to open_table carries the request's guid; the
        // activation is answered with a TableActivatedNotif, which has none.
        server.OnFrame = (frame, send) => (string)frame["message_type"]! switch
        {
            // The table runner answers the opening with our own arrival, and the activation with the table.
            "open_table" => send(new PlayerJoinedNotif { Guid = (string)frame["guid"]!, Player = me }),
            "activate_table" => send(new TableActivatedNotif { Table = table, Players = [me] }),
            _ => Task.CompletedTask,
        };
        ILoginWrite login = new LoginImpl();
        login.SetAuthenticateResult(new AuthenticateResult("token-1", "alice", "u1"));
        await using var sp = new ServiceCollection().AddLogging().AddSingleton<ILogin>(login)
            .AddTablesMgrClient(server.Url).AddBgWebSocket().AddLobbyInGame().BuildServiceProvider();
        var session = sp.GetRequiredService<ILobbyInGame>();
        var states = new List<State>();
        var inGame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Records every state entered, in order, and releases the wait on InGame.
        session.EnterState += s => { states.Add(s); if (s == State.InGame) inGame.TrySetResult(); };
        var activated = new List<string>();
        session.TableActivation += (info, turns, players) => { activated.Add(info.Uid); return Task.CompletedTask; };

        // RunAsync is started but not awaited; it keeps running until FireQuit.
        var run = session.RunAsync(CancellationToken.None);
        await session.SendCreateTable(new TableInfo("demo", ""));
        // The state is already WaitingPlayers when SendCreateTable returns.
        Assert.Equal(State.WaitingPlayers, session.GetState());
        await session.SendActivateTable();
        await inGame.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await session.FireQuit();
        await run;

        // The REST call carried the login token as a Bearer header.
        Assert.Equal("Bearer token-1", bearer);
        // The full sequence, including the initial InLobby and the Exited entered after FireQuit.
        Assert.Equal([State.InLobby, State.WaitingPlayers, State.InGame, State.Exited], states);
        Assert.Equal(["t1"], activated);
    }

    [Fact]
    public async Task Plays_arriving_together_update_the_board_one_after_the_other()
    {
        using var server = new Loopback();
        var me = new GamePlayer { Uid = "p1", TableUid = "t1", UserUid = "u1", Username = "alice", Index = 1 };
        var table = new GameTable { Uid = "t1", Name = "demo", TablePath = server.WsUrl, NbPlayers = 1 };
        server.OnHttp = ctx => Loopback.Reply(ctx, SnakeSerializer.Serialize(new ApiResponse<JoinResponse>
            { Success = true, Data = new JoinResponse { Table = table, Player = me } }));
        // After activation the server sends the activation and two plays back to back, with no
        // wait between them.
        server.OnFrame = async (frame, send) =>
        {
            if ((string)frame["message_type"]! == "open_table")
                await send(new PlayerJoinedNotif { Guid = (string)frame["guid"]!, Player = me });
            if ((string)frame["message_type"]! != "activate_table") return;
            await send(new TableActivatedNotif { Table = table, Players = [me] });
            await send(new PlayNotif { PlayerUid = "p1", TurnIndex = 0, Payload = "a" });
            await send(new PlayNotif { PlayerUid = "p1", TurnIndex = 1, Payload = "b" });
        };
        ILoginWrite login = new LoginImpl();
        login.SetAuthenticateResult(new AuthenticateResult("token-1", "alice", "u1"));
        await using var sp = new ServiceCollection().AddLogging().AddSingleton<ILogin>(login)
            .AddTablesMgrClient(server.Url).AddBgWebSocket().AddLobbyInGame().BuildServiceProvider();
        var session = sp.GetRequiredService<ILobbyInGame>();
        int running = 0, most = 0, updates = 0;
        var both = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Counts how many handler runs overlap. The 200 ms delay widens the window in which a
        // second run could start.
        session.BoardUpdated += async (info, turns, players, next) =>
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            await Task.Delay(200);
            Interlocked.Decrement(ref running);
            // Releases the test once both plays have been handled.
            if (Interlocked.Increment(ref updates) == 2) both.TrySetResult();
        };

        var run = session.RunAsync(CancellationToken.None);
        await session.SendCreateTable(new TableInfo("demo", ""));
        await session.SendActivateTable();
        await both.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await session.FireQuit();
        await run;

        // A peak of 1 means the session awaited each BoardUpdated handler before starting the
        // next.
        Assert.Equal(1, most);
    }

    [Fact]
    public async Task A_second_table_closes_the_first_tables_socket()
    {
        using var server = new Loopback();
        var me = new GamePlayer { Uid = "p1", TableUid = "t1", UserUid = "u1", Username = "alice", Index = 1 };
        // Two seats, so the table stays in WaitingPlayers after one join.
        var table = new GameTable { Uid = "t1", Name = "demo", TablePath = server.WsUrl, NbPlayers = 2 };
        server.OnHttp = ctx => Loopback.Reply(ctx, SnakeSerializer.Serialize(new ApiResponse<JoinResponse>
            { Success = true, Data = new JoinResponse { Table = table, Player = me } }));
        // Collects the send function of every frame received, so sockets[0] belongs to the first
        // table's first frame.
        var sockets = new List<Func<MessageBase, Task>>();
        server.OnFrame = (frame, send) =>
        {
            sockets.Add(send);
            // Every frame, on either socket, is answered with a join carrying its guid.
            return send(new PlayerJoinedNotif { Guid = (string)frame["guid"]!, Player = me });
        };
        ILoginWrite login = new LoginImpl();
        login.SetAuthenticateResult(new AuthenticateResult("token-1", "alice", "u1"));
        await using var sp = new ServiceCollection().AddLogging().AddSingleton<ILogin>(login)
            .AddTablesMgrClient(server.Url).AddBgWebSocket().AddLobbyInGame().BuildServiceProvider();
        var session = sp.GetRequiredService<ILobbyInGame>();

        var run = session.RunAsync(CancellationToken.None);
        await session.SendCreateTable(new TableInfo("demo", ""));
        // The second create opens a new socket to the same server.
        await session.SendCreateTable(new TableInfo("demo", ""));
        // The first table's player leaving must not reach the session now on the second table.
        try { await sockets[0](new PlayerLeftNotif { PlayerUid = "p1" }); await Task.Delay(500); }
        catch (Exception) { }
        var state = session.GetState();
        await session.FireQuit();
        await run;

        // The departure sent on the old socket did not move the session out of WaitingPlayers.
        Assert.Equal(State.WaitingPlayers, state);
    }

}
