/*
 * Runs one client's table session. A Stateless state machine moves through OutOfGame, InLobby,
 * WaitingPlayers, InGame, InGameEnded and Exited as triggers arrive, and each state's entry or
 * internal actions update the cached table, player list and turn list and raise the public events.
 * REST calls through the tables manager create, join, observe or chain tables and return a
 * JoinResponse; its table path opens a websocket that carries outgoing messages, while the
 * receiver built with the same machine and triggers consumes incoming ones. RunAsync must run for
 * the whole session: it fires Start, then waits until Exited or cancellation and closes the socket
 * on the way out. Socket closures, cancellation notices and swaps feed a single table-gone signal
 * per socket, guarded by interlocked flags that CreateWebSocket resets.
 */
using lanrovel.client.Network;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.WsMessages;
using lanrovel.shared.TablesMgr;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stateless;
using State = lanrovel.shared.BGUI.State;

namespace lanrovel.client.FSM;

/// <summary>
/// Every ILobbyInGame member is implemented explicitly, so callers reach it only through the
/// interface; one instance holds one socket at a time and replaces it on each create, join, observe
/// or open.
/// </summary>
internal class LobbyInGameImpl : ILobbyInGame, IAsyncDisposable
{
    /// <summary>
    /// Starts in OutOfGame; every state change the class makes goes through this machine with
    /// FireAsync, which the async entry and internal actions configured below require.
    /// </summary>
    private readonly StateMachine<State, Trigger> _fsm;
    /// <summary>
    /// Holds the parameterized triggers that carry a notification object into the entry and
    /// internal actions of Configure.
    /// </summary>
    private readonly Triggers _triggers;
    private readonly ILogin _login;
    private readonly ITablesMgrApi _tablesMgrApi;
    /// <summary>
    /// Null until the first CreateWebSocket, then replaced by each later one.
    /// </summary>
    private IBgWebSocket? _bgWebSocket;
    /// <summary>
    /// Null until a socket has been created; every Send method except the invitation calls throws
    /// while it is null.
    /// </summary>
    private ISendMessage? _sendMessage;
    /// <summary>
    /// Built once in the constructor and subscribed again to each new socket, so it outlives every
    /// socket.
    /// </summary>
    private readonly IReceiveMessage _receiveMessage;
    private readonly ILogger<LobbyInGameImpl> _logger;
    private IDisposable? _messageSubscription;
    /// <summary>
    /// A 0/1 flag read and written only with Interlocked.Exchange; 1 means the table-gone event has
    /// already been raised (or suppressed by a swap) for the current socket.
    /// </summary>
    private int _tableGoneRaised;
    // Set by SendEndTable before the end is sent: the server ends the table and
    // closes the socket right after — the game is over, that is not a lost table.
    private volatile bool _endTableSent;
    // 1 once the table has been swapped on (TableSwap sent or its notif received): the
    // socket closure that follows is the old table going away, not a lost one.
    private int _swappedOn;

    // Store event handlers to unsubscribe later
    private EventHandler<ConnectionStateChangedEventArgs>? _connectionStateHandler;

    /// <summary>
    /// Set only by NotifyTableActivation; Play, CliCli and TableEnded throw while it is still null.
    /// </summary>
    private ITableInfo? _tableInfo;
    /// <summary>
    /// Cleared when an activation or full state brings a table with a different uid, and kept
    /// across repeated notifications for the same table.
    /// </summary>
    private PlayCertificate? _playCertificate;
    /// <summary>
    /// Filled from a "nextPlayerOrder" cliCli message and handed to BoardUpdated handlers with each
    /// accepted turn; stays 0 until such a message arrives.
    /// </summary>
    private int _nextPlayerOrder;
    /// <summary>
    /// Set to true by the first TableActivation; nothing in this class sets it back to false.
    /// </summary>
    private bool _isInitialized;
    private readonly Func<Uri, IBgWebSocket> _socketFactory;
    /// <summary>
    /// Exists only while RunAsync runs; entering Exited completes it and cancellation cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? _quitTcs;

    private event TableActivationHandler? _tableActivation;
    private event GameEndedHandler? _gameEnded;
    private event EnterStateHandler? _enterState;
    private event BoardUpdatedHandler? _boardUpdated;
    private event CliCliHandler? _clicli;
    private event PlayersChangedHandler? _playersChanged;
    private event AcceptPayloadHandler? _acceptPayload;
    private event TableGoneHandler? _tableGone;
    private event TableSwappedHandler? _tableSwapped;

    /// <summary>
    /// Sorted by Index on activation; players joining later are appended at the end, and entries
    /// are replaced rather than edited so earlier snapshots keep their values.
    /// </summary>
    private List<GamePlayer> _players = new();
    /// <summary>
    /// Its Count is the turn index the next Play must carry: with 5 turns held, only turn 5 is
    /// appended.
    /// </summary>
    private List<IValidTurn> _gameTurns = new();

    public LobbyInGameImpl(
        ILogin login,
        ITablesMgrApi tablesMgrApi,
        Func<Uri, IBgWebSocket> socketFactory,
        ILogger<LobbyInGameImpl> logger
    )
    {
        _logger = logger;
        _tablesMgrApi = tablesMgrApi;
        _socketFactory = socketFactory;
        _login = login;
        _fsm = new StateMachine<State, Trigger>(State.OutOfGame);
        _triggers = new Triggers(_fsm);
        // PlayerDisconnected and TableSwap are passed as direct callbacks, so those two
        // notifications are handled by these methods rather than by the states configured below.
        _receiveMessage = new ReceiveMessageImpl(_fsm, _triggers, _logger, PlayerDisconnected, TableSwap);
        // The states must be configured before any trigger is fired, which is why this runs in the
        // constructor.
        Configure();
    }

    /// <summary>
    /// Each interface event forwards add and remove to a private event, and the class raises only
    /// the private field; the same pattern repeats for all nine events.
    /// </summary>
    event AcceptPayloadHandler ILobbyInGame.AcceptPayload
    {
        add { _acceptPayload += value; }
        remove { _acceptPayload -= value; }
    }

    event TableActivationHandler ILobbyInGame.TableActivation
    {
        add { _tableActivation += value; }
        remove { _tableActivation -= value; }
    }

    event GameEndedHandler ILobbyInGame.GameEnded
    {
        add { _gameEnded += value; }
        remove { _gameEnded -= value; }
    }

    event EnterStateHandler ILobbyInGame.EnterState
    {
        add { _enterState += value; }
        remove { _enterState -= value; }
    }

    event BoardUpdatedHandler ILobbyInGame.BoardUpdated
    {
        add { _boardUpdated += value; }
        remove { _boardUpdated -= value; }
    }

    event CliCliHandler ILobbyInGame.CliCli
    {
        add { _clicli += value; }
        remove { _clicli -= value; }
    }

    event PlayersChangedHandler ILobbyInGame.PlayersChanged
    {
        add { _playersChanged += value; }
        remove { _playersChanged -= value; }
    }

    event TableGoneHandler ILobbyInGame.TableGone
    {
        add { _tableGone += value; }
        remove { _tableGone -= value; }
    }

    event TableSwappedHandler ILobbyInGame.TableSwapped
    {
        add { _tableSwapped += value; }
        remove { _tableSwapped -= value; }
    }

    private void Configure()
    {
        _fsm.OnTransitioned(transition =>
            _logger.LogInformation("FSM: Transitioned from {Source} to {Destination} via {Trigger}",
                transition.Source, transition.Destination, transition.Trigger));
        // With this handler installed, Stateless logs an unconfigured trigger instead of throwing,
        // e.g. ViolationNotif fired in OutOfGame or Exited only produces this error log.
        _fsm.OnUnhandledTrigger((state, trigger) =>
            _logger.LogError("FSM: Unhandled trigger {Trigger} in state {State}", trigger, state));

        _fsm.Configure(State.OutOfGame)
            .OnEntry(ShowState)
            .Permit(Trigger.Start, State.InLobby)
            .Ignore(Trigger.TableCancelledNotif);

        // Entering Exited completes the RunAsync wait; no Permit is configured here, so no trigger
        // leads out of Exited.
        _fsm.Configure(State.Exited)
            .OnEntry(() =>
            {
                ShowState();
                _quitTcs?.TrySetResult(true);
            })
            .Ignore(Trigger.Start)
            .Ignore(Trigger.TableCancelledNotif);

        // ViolationNotif re-enters InLobby, so ShowState runs again; PlayerLeft runs on entry only
        // when the arrival trigger is PlayerLeftNotif, i.e. from WaitingPlayers.
        _fsm.Configure(State.InLobby)
            .OnEntry(ShowState)
            .OnEntryFrom(_triggers.PlayerLeftTrigger, (PlayerLeftNotif notif, StateMachine<State, Trigger>.Transition t) => PlayerLeft(notif))
            .Permit(Trigger.PlayerJoinedNotif, State.WaitingPlayers)
            .Permit(Trigger.Quit, State.Exited)
            .PermitReentry(Trigger.ViolationNotif)
            .Ignore(Trigger.Start)
            .Ignore(Trigger.CliCliNotif)
            .Ignore(Trigger.TableCancelledNotif);

        // The first PlayerJoinedNotif enters from InLobby and adds the player through OnEntryFrom;
        // later joins while waiting run as internal transitions, so ShowState does not fire again
        // for them. Both TableActivatedNotif and FullStateNotif move on to InGame.
        _fsm.Configure(State.WaitingPlayers)
            .OnEntry(ShowState)
            .OnEntryFrom(_triggers.PlayerJoinedTrigger, PlayerJoined)
            .InternalTransition(_triggers.PlayerJoinedTrigger, (notif, t) => PlayerJoined(notif))
            .InternalTransition(_triggers.PlayerJoinRequestTrigger, (notif, t) => PlayerJoinRequest(notif))
            .InternalTransition(_triggers.TableCancelledTrigger, (notif, t) => TableCancelled(notif))
            .Permit(Trigger.Quit, State.Exited)
            .Permit(Trigger.PlayerLeftNotif, State.InLobby)
            .Permit(Trigger.ViolationNotif, State.InLobby)
            .Permit(Trigger.TableActivatedNotif, State.InGame)
            .Permit(Trigger.FullStateNotif, State.InGame)
            .Ignore(Trigger.Start)
            .Ignore(Trigger.CliCliNotif);

        // FullStateNotif runs FullState on entry from WaitingPlayers and again internally while in
        // game; TableActivatedNotif is ignored here, so TableActivation runs only on entry. An
        // ErrorResponse with code "TurnOrderMismatch" stays in game and is only logged, while any
        // other code, e.g. "Forbidden", sends the session back to InLobby.
        _fsm.Configure(State.InGame)
            .OnEntry(ShowState)
            .OnEntryFromAsync(_triggers.TableActivatedTrigger, TableActivation)
            .OnEntryFromAsync(_triggers.FullStateTrigger, FullState)
            .InternalTransitionAsync(_triggers.FullStateTrigger, (notif, t) => FullState(notif))
            .InternalTransitionAsync(_triggers.PlayTrigger, (notif, t) => Play(notif))
            .InternalTransition(_triggers.PlayCertificateTrigger, (notif, t) => PlayCertificateReceived(notif))
            .InternalTransition(_triggers.CliCliTrigger, (notif, t) => CliCli(notif))
            .InternalTransition(_triggers.PlayerJoinRequestTrigger, (notif, t) => PlayerJoinRequest(notif))
            .InternalTransition(_triggers.PlayerJoinedTrigger, (notif, t) => PlayerJoined(notif))
            .InternalTransition(_triggers.TableCancelledTrigger, (notif, t) => TableCancelled(notif))
            .InternalTransitionIf(_triggers.ErrorTrigger, err => err.Code == "TurnOrderMismatch",
                (notif, t) => TurnOrderMismatchErrorReceived(notif))
            .PermitIf(_triggers.ErrorTrigger, State.InLobby, err => err.Code != "TurnOrderMismatch")
            .Permit(Trigger.TableEndedNotif, State.InGameEnded)
            .Permit(Trigger.Quit, State.Exited)
            .Permit(Trigger.ViolationNotif, State.InLobby)
            .Permit(Trigger.Forfeit, State.InLobby)
            .Ignore(Trigger.TableActivatedNotif)
            .Ignore(Trigger.Start);

        // ErrorResponse and ViolationNotif are ignored after the game ends; only GoToLobby or Quit
        // leave this state.
        _fsm.Configure(State.InGameEnded)
            .OnEntry(ShowState)
            .OnEntryFromAsync(_triggers.TableEndedTrigger, TableEnded)
            .InternalTransition(_triggers.TableCancelledTrigger, (notif, t) => TableCancelled(notif))
            .Ignore(Trigger.ErrorResponse)
            .Permit(Trigger.GoToLobby, State.InLobby)
            .Permit(Trigger.Quit, State.Exited)
            .Ignore(Trigger.ViolationNotif)
            .Ignore(Trigger.Start);
    }

    /// <summary>
    /// ViolationNotif returns WaitingPlayers and InGame to InLobby, re-enters InLobby, is ignored
    /// in InGameEnded and is only logged in OutOfGame and Exited.
    /// </summary>
    Task ILobbyInGame.FireOutOfGameError()
    {
        return _fsm.FireAsync(Trigger.ViolationNotif);
    }

    /// <summary>
    /// Forfeit is configured only in InGame; in any other state it reaches the unhandled-trigger
    /// log.
    /// </summary>
    Task ILobbyInGame.FireForfeit()
    {
        return _fsm.FireAsync(Trigger.Forfeit);
    }

    Task ILobbyInGame.FireQuit()
    {
        return _fsm.FireAsync(Trigger.Quit);
    }

    PlayCertificate? ILobbyInGame.PlayCertificate => _playCertificate;

    State ILobbyInGame.GetState()
    {
        return _fsm.State;
    }

    /// <summary>
    /// Fires Start (OutOfGame to InLobby) and then blocks until Quit reaches Exited or the token is
    /// cancelled; the socket is closed in every case.
    /// </summary>
    async Task ILobbyInGame.RunAsync(CancellationToken ct)
    {
        // A fresh source for each run; the Exited entry action completes it through TrySetResult.
        _quitTcs = new TaskCompletionSource<bool>();

        try
        {
            // Fire Start to initialize FSM
            await _fsm.FireAsync(Trigger.Start);

            // Persistent FSM loop - process messages until quit or cancellation
            using (ct.Register(() => _quitTcs.TrySetCanceled()))
            {
                // Cancelling the token calls TrySetCanceled, so this await throws
                // TaskCanceledException, which the catch below logs and rethrows.
                await _quitTcs.Task;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("RunAsync cancelled");
            throw;
        }
        finally
        {
            // Cleanup
            _messageSubscription?.Dispose();
            // Cleared so a later CreateWebSocket or DisposeAsync does not dispose this
            // subscription again.
            _messageSubscription = null;
            
            if (_bgWebSocket != null)
            {
                // The socket is closed but kept in the field; DisposeAsync is what disposes it and
                // sets it to null.
                await _bgWebSocket.CloseWebsocketAsync();
            }
            
            // Dropped so that an Exited entry after this run has no source to complete.
            _quitTcs = null;
        }
    }

    /// <summary>
    /// Runs on every state entry, including the InLobby reentry, and tells EnterState subscribers
    /// the new state.
    /// </summary>
    private void ShowState()
    {
        _logger.LogInformation("New state: {State}", _fsm.State);
        _enterState?.Invoke(_fsm.State);
    }

    async Task<List<ITableInfo>> ILobbyInGame.ListTables()
    {
        // Pages are 1-based: the counter is raised before the first request.
        var pageNumber = 0;
        var openTableInfo = new List<ITableInfo>();
        int totalPage;
        do
        {
            ++pageNumber;
            // Requests 20 tables per page until the last page: with TotalPages 3 it makes three
            // calls and concatenates their items; with TotalPages 0 it still makes one call.
            var openTables = await _tablesMgrApi.ListTables(new TableQueryParams {PageSize = 20, Page = pageNumber});

            totalPage = openTables.TotalPages;
            openTableInfo.AddRange(openTables.Items.Select(TableToTableInfo));
        } while (pageNumber < totalPage);

        return openTableInfo;
    }

    /// <summary>
    /// Builds the create request from the caller's table description and sends it through REST; no
    /// socket is opened here.
    /// </summary>
    private Task<JoinResponse> CreateTableRest(ITableInfo tableInfo)
    {
        var gameTableCreate = TableInfoToGameTable(tableInfo);
        // Placeholders the server overrides — they only need to be non-empty to serialize.
        gameTableCreate.Uid = "fake uid";
        gameTableCreate.CreatorId = "fake creatorid";
        gameTableCreate.Status = "fake status";
        var tableCreateRequest = new TableCreateRequest {UidPrefix = "table", Table = gameTableCreate};
        return _tablesMgrApi.CreateTable(tableCreateRequest);
    }

    async Task<(string tableUid, string ticket)> ILobbyInGame.CreateDetachedTable(
        ITableInfo tableInfo)
    {
        // The ticket is the whole JoinResponse serialized as JSON, which SendOpenDetachedTable
        // later deserializes to open that table.
        var joinResponse = await CreateTableRest(tableInfo);
        return (joinResponse.Table.Uid, JsonConvert.SerializeObject(joinResponse));
    }

    async Task<ITableInfo> ILobbyInGame.SendOpenDetachedTable(string ticket)
    {
        try
        {
            // A ticket that deserializes to null raises here and takes the same failure path as a
            // failed socket open.
            var joinResponse = JsonConvert.DeserializeObject<JoinResponse>(ticket)
                               ?? throw new Exception("unreadable detached-table ticket");
            await CreateWebSocket(joinResponse);
            // The table is opened on the new socket with the player seat the create response
            // returned.
            if (_sendMessage != null) await _sendMessage.OpenTable(joinResponse.Table, joinResponse.Player);
            // The table is registered open; the state machine stays where it is.
            return TableToTableInfo(joinResponse.Table);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "SendOpenDetachedTable failed");
            // Unlike SendCreateTable, the exception is rethrown after the violation trigger, so
            // the caller sees the failure.
            await _fsm.FireAsync(Trigger.ViolationNotif);
            throw;
        }
    }

    async Task<string> ILobbyInGame.GetTableStatus(string tableUid)
    {
        var table = await _tablesMgrApi.GetTable(tableUid);
        return table?.Status ?? "";
    }

    async Task<ITableInfo> ILobbyInGame.SendCreateTable(ITableInfo tableInfo,
        List<IValidTurn>? replayTurns)
    {
        try
        {
             var joinResponse = await CreateTableRest(tableInfo);
             // Replay: the seeded turns join the base GameState, so activation's full
             // state carries them like any played turn.
             if (replayTurns is { Count: > 0 })
             {
                 _logger.LogInformation("SendCreateTable: seeding {Count} replay turns into GameState", replayTurns.Count);
                 // Each replay turn becomes a GameTurn: a null Type becomes Ordered and a null
                 // PlayerUid becomes the empty string, while TurnIndex and Payload are kept.
                 joinResponse.Table.GameState.Turns = replayTurns.Select(t => new GameTurn
                 {
                     Type = t.Type ?? GameTurnType.Ordered, TurnIndex = t.TurnIndex, PlayerUid = t.PlayerUid ?? "", Payload = t.Payload
                 }).ToList();
             }
             // The socket is opened only after the table exists, because its address comes from
             // the create response.
             await CreateWebSocket(joinResponse);
             if (_sendMessage != null) await _sendMessage.OpenTable(joinResponse.Table, joinResponse.Player);
             return TableToTableInfo(joinResponse.Table);
        }
        catch (Exception exception)
        {
            _logger.LogCritical(exception, "SendCreateTable failed");
            await _fsm.FireAsync(Trigger.ViolationNotif);
            // On failure the caller gets back its own tableInfo unchanged, with no error thrown,
            // after the violation trigger has run.
            return tableInfo;
        }
    }

    Task<ITableInfo> ILobbyInGame.SendJoinTable(string tableUid)
    {
        return JoinOrObserveTable(tableUid, asObserver: false);
    }

    Task<ITableInfo> ILobbyInGame.SendObserveTable(string tableUid)
    {
        return JoinOrObserveTable(tableUid, asObserver: true);
    }

    /// <summary>
    /// Shared by join and observe: only the REST call and the message sent on the socket differ,
    /// and observers skip the seat check.
    /// </summary>
    private async Task<ITableInfo> JoinOrObserveTable(string tableUid, bool asObserver)
    {
        string op = asObserver ? "SendObserveTable" : "SendJoinTable";
        try
        {
            var joinResponse = asObserver
                ? await _tablesMgrApi.ObserveTable(tableUid)
                : await _tablesMgrApi.JoinTable(tableUid);
            // A seat index past the seat count means the table is full: with NbPlayers 2, index 2
            // is accepted and index 3 throws; NbPlayers 0 turns the check off.
            if (!asObserver && joinResponse.Table.NbPlayers > 0 && joinResponse.Player.Index > joinResponse.Table.NbPlayers)
                throw new TableFullException(tableUid, joinResponse.Player.Index, joinResponse.Table.NbPlayers);
            await CreateWebSocket(joinResponse);
            if (_sendMessage != null) await _sendMessage.JoinTable(joinResponse.Player);

            return TableToTableInfo(joinResponse.Table);
        }
        catch (TableFullException tableFullException)
        {
            _logger.LogWarning("{Op}: {Message}", op, tableFullException.Message);
            await _fsm.FireAsync(Trigger.ViolationNotif);
            // A full table is rethrown to the caller after the violation trigger, while any other
            // failure is swallowed below.
            throw;
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "{Op} failed", op);
            await _fsm.FireAsync(Trigger.ViolationNotif);
            // Other failures return a placeholder table whose name and uid are both "Error".
            return new TableInfo("Error", "Error");
        }
    }

    /// <summary>
    /// Tears down any previous socket, resets the per-socket flags, then creates, subscribes and
    /// opens the new one; every table create, join, observe or open passes through here.
    /// </summary>
    private async Task CreateWebSocket(JoinResponse joinResponse)
    {
        // Create WebSocket using factory (DI provides proper instance)
        var uri = new Uri(joinResponse.Table.TablePath + "?access_token=" + _login.AccessToken());
        
        // Unsubscribe from the existing WebSocket if any
        if (_bgWebSocket != null)
        {
            // The handler is detached before the old socket closes, so that closure does not reach
            // OnConnectionStateChanged and raise table-gone for a table being left on purpose.
            if (_connectionStateHandler != null)
            {
                _bgWebSocket.ConnectionStateChanged -= _connectionStateHandler;
            }
            _messageSubscription?.Dispose();
            _messageSubscription = null;
            await _bgWebSocket.CloseWebsocketAsync();
            await _bgWebSocket.DisposeAsync();
        }
        
        // A new play session: the table-gone signal must be able to fire again.
        Interlocked.Exchange(ref _tableGoneRaised, 0);
        // The swap and end-sent flags belong to the old socket too; left set, they would block
        // scores and table ends on the new table.
        Interlocked.Exchange(ref _swappedOn, 0);
        _endTableSent = false;
        // The access token is passed in the query string of the table path.
        _bgWebSocket = _socketFactory(uri);
        
        // Subscribe to connection state changes
        _connectionStateHandler = OnConnectionStateChanged;
        // Subscribed before the socket opens, so any state change raised during the open is
        // already seen.
        _bgWebSocket.ConnectionStateChanged += _connectionStateHandler;
        
        // Create SendMessage using factory
        _sendMessage = TableRunnerClientFactory.CreateSendMessage(_bgWebSocket, _logger);
        
        // Open WebSocket
        await _bgWebSocket.OpenWebsocketAsync();
        
        // Subscribe Play callbacks to WebSocket Messages using factory
        _messageSubscription = TableRunnerClientFactory.SubscribeToMessages(_receiveMessage, _bgWebSocket);
    }

    /// <summary>
    /// Copies the descriptive fields one for one; the two boolean options travel as capability
    /// strings "true" or "false".
    /// </summary>
    internal static GameTable TableInfoToGameTable(ITableInfo tableInfo)
    {
        return new GameTable()
        {
            Name = tableInfo.Name
            ,
            PlayfieldName = tableInfo.PlayfieldName
            ,
            PlayfieldUid = tableInfo.PlayfieldUid
            ,
            Uid = tableInfo.Uid
            ,
            CreatorId = tableInfo.CreatorId
            ,
            GameUid = tableInfo.GameUid
            ,
            NbPlayers = tableInfo.NbPlayers
            ,
            Status = tableInfo.Status
            ,
            CreatedAt = tableInfo.CreatedAt
            ,
            FirstPlayer = tableInfo.FirstPlayer
            ,
            Seed = tableInfo.Seed
            ,
            Options = tableInfo.GameOptions,
            Capabilities = new() {
                ["client_activated"] = tableInfo.ClientActivated ? "true" : "false",
                ["creator_controlled_joins"]
                    = tableInfo.CreatorControlledJoins ? "true" : "false"
            }
        };
    }

    /// <summary>
    /// Null playfield names and uids become the empty string and a null CreatedAt becomes 0; the
    /// user list always starts empty.
    /// </summary>
    internal static ITableInfo TableToTableInfo(GameTable table)
    {
        TableInfo tableInfo = new(table.Name, table.Uid)
        {
            PlayfieldName = table.PlayfieldName ?? "",
            PlayfieldUid = table.PlayfieldUid ?? "",
            CreatedAt = table.CreatedAt ?? 0,
            CreatorId = table.CreatorId,
            GameUid = table.GameUid,
            NbPlayers = table.NbPlayers,
            Status = table.Status,
            FirstPlayer = table.FirstPlayer,
            Users = [],
            Seed = table.Seed,
            // A table opened by an anonymous visitor advertises it.
            AnonymousHosted = table.HasCapability("anonymous_hosted")
        };
        // Returns JSON as an object (JToken):
        if (table.Options is JToken optionsJToken)
        {
            // Options given as a JSON token become a string-to-object dictionary, empty if the
            // conversion yields null; any other Options value is not copied.
            tableInfo.GameOptions = optionsJToken.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();
        }

        return tableInfo;
    }

    /// <summary>
    /// Zero or negative means no timestamp: 0 gives null, 1500 gives the UTC time 1.5 seconds after
    /// the Unix epoch.
    /// </summary>
    private static DateTime? FromUnixMillis(long millis) =>
        millis <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime;

    /// <summary>
    /// A full state replaces turns and players like an activation but raises no PlayersChanged
    /// event.
    /// </summary>
    private Task FullState(FullStateNotif notif)
    {
        _logger.LogInformation("FSM: Processing FullState for table {TableUid}", notif.Table.Uid);
        return NotifyTableActivation(notif.Table, notif.Players, notif.Guid, alsoSendPlayersChanged: false);
    }

    /// <summary>
    /// Rebuilds the whole session view from the server's table: turns, table info and the player
    /// list, then raises TableActivation; used for both first activation and full-state resync.
    /// </summary>
    private async Task NotifyTableActivation(GameTable table, List<GamePlayer> players,
        string turnUid, bool alsoSendPlayersChanged)
    {
        // Every rebuilt turn takes the notification's Guid as its turn uid, and a null payload
        // becomes an empty object so ValidTurn always gets a payload.
        _gameTurns = table.GameState.Turns.Select(t => (IValidTurn)new ValidTurn(t.Payload ?? new object(), t.TurnIndex, turnUid, t.PlayerUid, t.Type,
            FromUnixMillis(t.Timestamp))).ToList();
        // Compared before _tableInfo is overwritten: a different uid, or no table yet, drops the
        // certificate of the previous table.
        if (_tableInfo?.Uid != table.Uid)
            _playCertificate = null; // a new table signs again
        _tableInfo = TableToTableInfo(table);
        var oldPlayers = new List<GamePlayer>( _players );
        // Sorting by Index fixes the seat order that later joins append to.
        _players = players
            .OrderBy(player => player.Index).ToList();
        var newPlayers = new List<GamePlayer>( _players );
        
        // PlayersChanged must use a copy of Models.GamePlayer to detect changes in Model (name, points, etc.)
        if (alsoSendPlayersChanged)
        {
            _logger.LogInformation("FSM TableActivation - Initializing player list. Before: {BeforeCount} players, After: {AfterCount} players.", oldPlayers.Count, newPlayers.Count);
            _playersChanged?.Invoke(oldPlayers, newPlayers);
        }
        try
        {
            // Handlers receive a copy of the player list, so they cannot change _players through
            // it.
            await (_tableActivation?.Invoke(_tableInfo, _gameTurns, [.. _players]) ?? Task.CompletedTask);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Error in TableActivation");
            // A failing activation handler fires ViolationNotif, which from InGame returns the
            // session to InLobby.
            await _fsm.FireAsync(Trigger.ViolationNotif);
            return;
        }
    }

    /// <summary>
    /// Entered from WaitingPlayers; a second activation for the same uid after the first succeeded
    /// is ignored, so handlers do not reinitialize the board.
    /// </summary>
    private Task TableActivation(TableActivatedNotif notif)
    {
        // Check if this is a re-activation (already initialized with same table)
        if (_tableInfo != null && _tableInfo.Uid == notif.Table.Uid && _isInitialized)
        {
            _logger.LogInformation("FSM: TableActivation called for already-activated table {TableUid} - ignoring", 
                notif.Table.Uid);
            return Task.CompletedTask;
        }
        
        _logger.LogInformation("FSM: Processing TableActivation for table {TableUid}", notif.Table.Uid);
        _isInitialized = true;
        return NotifyTableActivation(notif.Table, notif.Players, notif.Guid, alsoSendPlayersChanged: true);
    }

    /// <summary>
    /// Removes every entry with the leaving uid and raises PlayersChanged even when nothing
    /// matched, in which case both lists are equal.
    /// </summary>
    private void PlayerLeft(PlayerLeftNotif notif)
    {
        var before = new List<GamePlayer>(_players);
        _players.RemoveAll(p => p.Uid == notif.PlayerUid);
        var after = new List<GamePlayer>(_players);
        _playersChanged?.Invoke(before, after);
    }

    /// <summary>
    /// A player not listed, or already marked disconnected, produces no event, so repeated notices
    /// raise PlayersChanged only once.
    /// </summary>
    private void PlayerDisconnected(PlayerDisconnectedNotif notif)
    {
        var idx = _players.FindIndex(p => p.Uid == notif.PlayerUid);
        if (idx < 0 || _players[idx].PlayerStatus == "disconnected") return;
        var oldState = new List<GamePlayer>(_players);
        // copy-on-modify: never mutate a GamePlayer instance — the oldState snapshot of the
        // PlayersChanged event would be corrupted.
        var away = JsonConvert.DeserializeObject<GamePlayer>(JsonConvert.SerializeObject(_players[idx]))!;
        away.PlayerStatus = "disconnected";
        _players[idx] = away;
        _logger.LogInformation("PlayerDisconnected - Player {Username} (Index:{Index}) is away. Invoking PlayersChanged event.", away.Username, away.Index);
        _playersChanged?.Invoke(oldState, new List<GamePlayer>(_players));
    }

    /// <summary>
    /// Three outcomes: a known uid with the same status is skipped, a known uid with a new status
    /// replaces its entry, and an unknown uid is appended.
    /// </summary>
    private void PlayerJoined(PlayerJoinedNotif notif)
    {
        var oldPlayers = new List<GamePlayer>(_players);
        _logger.LogInformation("PlayerJoined - Player {Username} (Index:{Index}) joining. Before: {BeforeCount} players. Initialized: {IsInitialized}", 
            notif.Player.Username, notif.Player.Index, oldPlayers.Count, _isInitialized);
        
        var existingIndex = _players.FindIndex(p => p.Uid == notif.Player.Uid);
        if (existingIndex >= 0)
        {
            // A notif can arrive more than once: an identical one changes nothing — no event.
            if (_players[existingIndex].PlayerStatus == notif.Player.PlayerStatus)
            {
                _logger.LogInformation("PlayerJoined - Player {Username} already exists, skipping.", notif.Player.Username);
                return;
            }
            _logger.LogInformation("PlayerJoined - Player {Username} already listed: status {Old} → {New}. Invoking PlayersChanged event.",
                notif.Player.Username, _players[existingIndex].PlayerStatus, notif.Player.PlayerStatus);
            // Replacing the entry rather than editing it keeps oldPlayers, which shares the old
            // instance, unchanged.
            _players[existingIndex] = notif.Player;
            _playersChanged?.Invoke(oldPlayers, new List<GamePlayer>(_players));
            return;
        }
        _players.Add(notif.Player);
        var newPlayers = new List<GamePlayer>(_players);
        _logger.LogInformation("PlayerJoined - After adding: {AfterCount} players. Invoking PlayersChanged event.", newPlayers.Count);
        _playersChanged?.Invoke(oldPlayers, newPlayers);
    }

    /// <summary>
    /// Accepts every join request it receives, with no check on who the joiner is.
    /// </summary>
    private void PlayerJoinRequest(PlayerJoinRequestNotif notif)
    {
        var joiner = notif.Player;
        _sendMessage?.AcceptPlayer(joiner.Uid);
    }

    /// <summary>
    /// Runs on entry into InGameEnded from TableEndedNotif and hands GameEnded the table as last
    /// activated.
    /// </summary>
    private async Task TableEnded(TableEndedNotif tableEndedMessage)
    {
        if (_tableInfo == null)
            throw new Exception("TableEnded _tableInfo is null");

        if (_gameEnded != null)
            await _gameEnded.Invoke(_tableInfo);
    }

    // The table was cancelled by someone else than us — its panel page goes back to
    // the list the same way.
    private void TableCancelled(TableCancelledNotif notif)
    {
        // Only the reason "Creator disconnected", in any letter case, counts as the host leaving;
        // every other reason is a cancellation.
        var reason = string.Equals(notif.Reason, "Creator disconnected",
            StringComparison.OrdinalIgnoreCase)
            ? TableGoneReason.HostLeft : TableGoneReason.Cancelled;
        RaiseTableGone(reason, "TableCancelledNotif: " + notif.Reason);
    }

    // The wire itself tells us when a table is gone (its endpoint closed before this
    // client's own teardown) — the panel page must follow, and a seat taken over by
    // another connection ends here too.
    private void OnConnectionStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        // Events from a socket other than the current one are dropped, so a replaced socket cannot
        // signal a loss for the new table.
        if (!ReferenceEquals(sender, _bgWebSocket))
            return;
        if (e.State == WebSocketConnectionState.TableClosed)
        {
            // Server reasons map as: "Creator disconnected from active table" to HostLeft, "Table
            // ended" to Ended, anything else to Cancelled.
            var reason = e.Reason switch
            {
                "Creator disconnected from active table" => TableGoneReason.HostLeft,
                "Table ended" => TableGoneReason.Ended,
                _ => TableGoneReason.Cancelled
            };
            // An Ended closure after the table end was sent, or once the game has ended,
            // is the end of the game itself, not a lost table.
            if (reason == TableGoneReason.Ended && (_endTableSent || _fsm.State == State.InGameEnded))
            {
                _logger.LogInformation("Table closed by the server after the game ended ({Reason}) - not a lost table", e.Reason);
                return;
            }
            RaiseTableGone(reason, "socket closed by the server: " + e.Reason);
        }
        else if (e.State == WebSocketConnectionState.Failed)
            RaiseTableGone(TableGoneReason.ConnectionLost, "reconnection gave up: " + e.Reason);
        else if (e.State == WebSocketConnectionState.Replaced)
            RaiseTableGone(TableGoneReason.OpenedElsewhere, "seat taken over by another connection: " + e.Reason);
    }

    /// <summary>
    /// The flag swap lets only the first caller through: the first call exchanges 0 for 1 and
    /// raises the event, and every later call sees 1 and returns until CreateWebSocket resets it.
    /// </summary>
    private void RaiseTableGone(TableGoneReason reason, string detail)
    {
        // Once quit, the session going away is not a lost table.
        if (_fsm.State == State.Exited)
            return;
        // Only one table-gone reaction per session.
        if (Interlocked.Exchange(ref _tableGoneRaised, 1) != 0) return;
        _logger.LogWarning("FSM: the table is gone ({Reason}) - {Detail}", reason, detail);
        // A throwing TableGone handler is logged and does not propagate into the socket or message
        // path that raised the signal.
        try { _tableGone?.Invoke(reason, detail); }
        catch (Exception ex) { _logger.LogError(ex, "Error in TableGone handler"); }
    }

    private void PlayCertificateReceived(PlayCertificateNotif notif)
    {
        // Only an observation: the table keeps running, the certificate is kept.
        _logger.LogInformation("FSM: PlayCertificate received for table {TableUid} (key {KeyId})",
            notif.PlayCertificate.TableUid, notif.PlayCertificate.KeyId);
        // Kept until an activation or full state for a different table clears it; the
        // PlayCertificate property reads it.
        _playCertificate = notif.PlayCertificate;
    }

    private void TurnOrderMismatchErrorReceived(ErrorResponse notif)
    {
        // Only a parse with all fields present is logged as a mismatch; anything else is logged as
        // malformed with the server's message.
        var responseDetail = TurnOrderMismatchParams.Parse(notif.Params);
        if (responseDetail.IsComplete)
            _logger.LogInformation("TurnOrderMismatchErrorReceived: for {PlayerUid} expected: {ExpectedTurnIndex} actual: {ActualTurnIndex}",
                responseDetail.PlayerUid, responseDetail.ExpectedTurnIndex, responseDetail.TurnIndex);
        else
            _logger.LogError("TurnOrderMismatchErrorReceived: malformed params. Server message: {Message}", notif.Message);
    }

    /// <summary>
    /// Appends one server turn and raises AcceptPayload then BoardUpdated; the turn index must
    /// equal the number of turns already held.
    /// </summary>
    private async Task Play(PlayNotif notif)
    {
        if (_tableInfo == null)
            throw new Exception("Play _tableInfo is null");
        // With 5 turns held: index 5 is appended, index 3 is a duplicate and ignored, and index 7
        // means turns 5 and 6 were missed.
        if (notif.TurnIndex != _gameTurns.Count)
        {
            // A turn already on board is skipped; a turn from the future means lost
            // turns — the server state is asked for.
            if (notif.TurnIndex < _gameTurns.Count)
            {
                _logger.LogWarning("Play: duplicate turn {TurnIndex} (have {Count}) — ignoring",
                    notif.TurnIndex, _gameTurns.Count);
                return;
            }

            _logger.LogError("Play turnIndex GAP! server: {Server} me: {Me} — requesting FullState resync",
                notif.TurnIndex, _gameTurns.Count);
            // The resync answer arrives as a FullStateNotif, whose internal transition rebuilds
            // _gameTurns from the server's list.
            await ((ILobbyInGame)this).SendQueryState();
            return;
        }

        var turnUid = notif.Guid;
        var payload = notif.Payload;
        if (payload == null)
            throw new Exception("Play received notif with null Payload");

        // The turn is stored before the events run, so handlers see it already in _gameTurns.
        var validTurn = new ValidTurn(payload, notif.TurnIndex, turnUid, notif.PlayerUid, notif.Type,
            FromUnixMillis(notif.Timestamp));
        _gameTurns.Add(validTurn);
        _acceptPayload?.Invoke(payload, notif.PlayerUid, notif.TurnIndex, turnUid);
        try
        {
            if (_boardUpdated != null)
            {
                // BoardUpdated gets the live turn and player lists rather than copies.
                await _boardUpdated.Invoke(_tableInfo, _gameTurns, _players, _nextPlayerOrder);
                _logger.LogDebug("Play: BoardUpdated event fired");
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Error in BoardUpdated, I quit");
            // A failing board handler quits the session: Exited completes the RunAsync wait, which
            // then closes the socket.
            await _fsm.FireAsync(Trigger.Quit);
        }
    }

    private void CliCli(CliCliNotif notif)
    {
        if (_tableInfo == null)
            throw new Exception("CliCli _tableInfo is null");
        if (notif.CType == "nextPlayerOrder")
        {
            // This cliCli type is consumed here and never reaches CliCli subscribers; a payload
            // that does not parse sets the value to 0.
            int.TryParse(notif.CPayload, out _nextPlayerOrder);
            return;
        }

        _clicli?.Invoke(notif.CType, notif.CPayload);
    }

    /// <summary>
    /// The local turn count is only compared for a log line; the turn is sent with the caller's
    /// index either way.
    /// </summary>
    async Task<SendPlayResponse> ILobbyInGame.SendPlay(int turnIndex, string author, object payload)
    {
        if (turnIndex != _gameTurns.Count)
            _logger.LogWarning("SendPlay turnIndex mismatch! server: {serverTurnIndex} me: {myTurnIndex}",
                turnIndex, _gameTurns.Count);
        if (_sendMessage == null)
            throw new Exception("SendPlay _sendMessage is null");
        var result = await _sendMessage.Play(GameTurnType.Ordered, turnIndex, payload);
        // A rejection reports the server's expected index; an acceptance reports its own turn
        // index as the expected one, so both fields are equal.
        return result switch
        {
            RejectedPlayResponse reject => new SendPlayResponse(false, reject.PlayerUid, reject.TurnIndex,
                reject.TurnUid, reject.ExpectedTurnIndex),
            ValidPlayResponse valid => new SendPlayResponse(true, valid.PlayerUid, valid.TurnIndex, valid.TurnUid,
                valid.TurnIndex),
            _ => throw new Exception("SendPlay unexpected response type: " + result.GetType().Name)
        };
    }

    async Task ILobbyInGame.SendCliCli(string cType, string cPayload, string to)
    {
        if (_sendMessage == null)
            throw new Exception("SendCliCli _sendMessage is null");
        await _sendMessage.CliCli(cType, cPayload, to);
    }

    /// <summary>
    /// Refuses to send once a swap is under way, so scores never land on the next table.
    /// </summary>
    async Task ILobbyInGame.SendTableScore(List<GameScore> scores)
    {
        if (_sendMessage == null)
            throw new Exception("SendTableScore _sendMessage is null");
        // The table already moved on (a swap went out or came in): a score sent
        // now would reach the next table.
        if (Volatile.Read(ref _swappedOn) != 0)
        {
            _logger.LogWarning("SendTableScore: the table moved on (swap) - not sent, it would reach the next table");
            return;
        }
        await _sendMessage.TableScore(scores);
        _logger.LogInformation("SendTableScore: {Count} score(s) recorded on the table", scores.Count);
    }

    /// <summary>
    /// Asks the server for a table that follows the previous one; the returned ticket has the same
    /// JSON JoinResponse format SendTableSwap reads.
    /// </summary>
    async Task<(string tableUid, string ticket)> ILobbyInGame.CreateNextTable(
        string previousTableUid, ITableInfo tableInfo)
    {
        var gameTableCreate = TableInfoToGameTable(tableInfo);
        // Same placeholders as CreateTableRest — the server overrides them.
        gameTableCreate.Uid = "fake uid";
        gameTableCreate.CreatorId = "fake creatorid";
        gameTableCreate.Status = "fake status";
        var request = new TableCreateRequest { UidPrefix = "table", Table = gameTableCreate };
        var joinResponse = await _tablesMgrApi.NextTable(previousTableUid, request);
        return (joinResponse.Table.Uid, JsonConvert.SerializeObject(joinResponse));
    }

    /// <summary>
    /// Moves the table group to the table in the ticket; the swap flag is raised before sending and
    /// lowered again only if the send throws.
    /// </summary>
    async Task ILobbyInGame.SendTableSwap(string ticket)
    {
        if (_sendMessage == null)
            throw new Exception("SendTableSwap _sendMessage is null");
        var joinResponse = JsonConvert.DeserializeObject<JoinResponse>(ticket)
                           ?? throw new Exception("unreadable next-table ticket");
        // Set before the send (the server may answer at any moment with the swap notif).
        Interlocked.Exchange(ref _swappedOn, 1);
        try
        {
            await _sendMessage.TableSwap(joinResponse.Table);
        }
        catch
        {
            // Lowered on failure so scores and table ends still go to the current table.
            Interlocked.Exchange(ref _swappedOn, 0);
            throw;
        }
        _logger.LogInformation("SendTableSwap: everyone moves to {Next}", joinResponse.Table.Uid);
    }

    /// <summary>
    /// Marking table-gone as already raised means the closure of the old socket after a swap raises
    /// no TableGone event.
    /// </summary>
    private void TableSwap(TableSwapNotif notif)
    {
        // Another client (or our own echo) swaps the table on.
        Interlocked.Exchange(ref _swappedOn, 1);
        // The swap does not count as a lost table.
        Interlocked.Exchange(ref _tableGoneRaised, 1);
        _logger.LogInformation("TableSwap: table {Previous} moved on to {Next} (proposed by {Player})",
            notif.PreviousTableUid, notif.NextTableUid, notif.PlayerUid);
        try { _tableSwapped?.Invoke(notif.PreviousTableUid, notif.NextTableUid, notif.PlayerUid); }
        catch (Exception ex) { _logger.LogError(ex, "Error in TableSwapped handler"); }
    }

    /// <summary>
    /// Skipped after a swap; otherwise marks the end as sent first, so the server's "Table ended"
    /// closure that follows is not treated as a lost table.
    /// </summary>
    async Task ILobbyInGame.SendEndTable(List<GameScore> scores)
    {
        if (_sendMessage == null)
            throw new Exception("SendEndTable _sendMessage is null");
        if (Volatile.Read(ref _swappedOn) != 0)
        {
            _logger.LogInformation("SendEndTable: the table moved on (swap) - nothing to end");
            return;
        }
        _endTableSent = true;
        try
        {
            await _sendMessage.EndTable(scores);
        }
        catch (ErrorResponseException e)
        {
            // Only this exact message is tolerated, as the table was already ended; any other
            // error response is logged and rethrown.
            if (e.Message.Equals("Table is not in 'active' status"))
                _logger.LogInformation("SendEndTable: Table is not in 'active' status - ignoring");
            else
            {
                _logger.LogCritical(e, "Error in SendEndTable");
                throw;
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Error in SendEndTable");
            throw;
        }
        _logger.LogDebug("SendEndTable sent and processed: {turnIndex}", _gameTurns.Count);
    }

    /// <summary>
    /// Sends the leave on the socket; the state machine is not changed here.
    /// </summary>
    async Task ILobbyInGame.SendLeaveTable()
    {
        if (_sendMessage == null)
            throw new Exception("SendLeaveTable _sendMessage is null");
        await _sendMessage.LeaveTable();
    }

    Task ILobbyInGame.FireGoToLobby()
    {
        return _fsm.FireAsync(Trigger.GoToLobby);
    }

    /// <summary>
    /// Sends the activation request; the state change follows only when a TableActivatedNotif comes
    /// back.
    /// </summary>
    Task ILobbyInGame.SendActivateTable()
    {
        if (_sendMessage == null)
            throw new Exception("SendActivateTable _sendMessage is null");
        return _sendMessage.ActivateTable();
    }

    Task ILobbyInGame.SendAllocatePlayers(List<AllocatedPlayer> allocated)
    {
        if (_sendMessage == null)
            throw new Exception("SendAllocatePlayers _sendMessage is null");
        return _sendMessage.AllocatePlayers(allocated);
    }

    /// <summary>
    /// Same as the overload above, with the user uids already known to the caller passed along.
    /// </summary>
    Task ILobbyInGame.SendAllocatePlayers(List<AllocatedPlayer> allocated,
        IReadOnlyCollection<string> knownUserUids)
    {
        if (_sendMessage == null)
            throw new Exception("SendAllocatePlayers _sendMessage is null");
        return _sendMessage.AllocatePlayers(allocated, knownUserUids);
    }

    /// <summary>
    /// Play uses this to ask for a FullStateNotif when it detects missing turns.
    /// </summary>
    Task ILobbyInGame.SendQueryState()
    {
        if (_sendMessage == null)
            throw new Exception("SendQueryState _sendMessage is null");
        return _sendMessage.QueryState();
    }

    // Invitations — plain REST (_sendMessage not needed)
    async Task<Invitation> ILobbyInGame.InvitePlayer(string inviterUserUid, string inviteeUserUid,
        string tableUid, string grants)
        => await _tablesMgrApi.InvitePlayer(inviterUserUid, inviteeUserUid, tableUid, grants);
    /// <summary>
    /// Invitations go through REST only and work without an open socket.
    /// </summary>
    async Task<PagedList<Invitation>> ILobbyInGame.GetInvitations()
        => await _tablesMgrApi.GetInvitations();
    async Task<Invitation> ILobbyInGame.AcceptInvitation(string invitationUid)
        => await _tablesMgrApi.AcceptInvitation(invitationUid);
    async Task<Invitation> ILobbyInGame.DeclineInvitation(string invitationUid)
        => await _tablesMgrApi.DeclineInvitation(invitationUid);

    /// <summary>
    /// Disposes the message subscription and the socket, then clears both so a second call finds
    /// nothing to dispose.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        _messageSubscription?.Dispose();
        _messageSubscription = null;
        if (_bgWebSocket != null)
        {
            await ((IAsyncDisposable)_bgWebSocket).DisposeAsync();
            GC.SuppressFinalize(this);
            _bgWebSocket = null;
        }
    }
}
