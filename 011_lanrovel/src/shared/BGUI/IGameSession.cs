using lanrovel.client.FSM;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.BGUI;

/// <summary>
/// Public surface of one client session.
/// </summary>
public interface IGameSession
{
    // === Events ===
    event TableActivationHandler? TableActivation;
    /// <summary>
    /// Events and members below without bodies must be implemented; the rest have defaults.
    /// </summary>
    event GameEndedHandler? GameEnded;
    event ShowPlayersHandler? ShowPlayers;
    event EnterStateHandler? EnterState;
    event CliCliHandler? CliCli;
    // Fires when the active roster changes.
    event PlayersChangedHandler? PlayersChanged;

    Task RunAsync(CancellationToken ct);
    State GetSessionState();

    // === Public actions ===
    Task FireQuit();
    Task FireGoToLobby();
    Task<ReplayData> SuspendGame();
    Task<ITableInfo> SendJoinTable(string tableUid);
    /// <summary>Open a detached seat from a detached-table ticket.</summary>
    Task<ITableInfo> SendOpenDetachedTable(string ticket);
    Task<string> GetTableStatus(string tableUid);

    /// <summary>Join a table as an observer.</summary>
    Task<ITableInfo> SendObserveTable(string tableUid);
    bool IsObserver { get; }

    /// <summary>Table admission certificate.</summary>
    PlayCertificate PlayCertificate { get; }
    Task SendLeaveTable();
    Task<ITableInfo> SendCreateTable(ITableInfo table, List<IValidTurn>? replayTurns = null);
    Task SendCliCli(string cType, string cPayload, CliCliTo to);

    // === Seating-handshake surface ===
    Task SendActivateTable();
    Task SendAllocatePlayers(List<AllocatedPlayer> allocated);

    /// <summary>
    /// Sessions that do not override this throw NotSupportedException, so test for support before
    /// passing a known roster.
    /// </summary>
    Task SendAllocatePlayers(List<AllocatedPlayer> allocated, IReadOnlyCollection<string> knownUserUids)
        => throw new NotSupportedException("SendAllocatePlayers with a known roster is not implemented by this session");

    // === Detached-table dev path ===
    Task<(string TableUid, string Ticket)> CreateDetachedTable(ITableInfo table);

    // === Lobby enumeration ===
    Task<List<ITableInfo>> ListTables();

    // === Read model ===
    ITableInfo CurTable { get; }
    List<GamePlayer> CurPlayers { get; }

    /// <summary>
    /// Default throws and names the concrete session type in the message.
    /// </summary>
    void EnterReplay(ITableInfo table, List<GamePlayer> players)
        => throw new NotSupportedException($"{GetType().Name} cannot replay a stored game");

    Task SendTableScore(List<GameScore> scores)
        => throw new NotSupportedException("SendTableScore is not implemented by this session");

    Task<(string TableUid, string Ticket)> CreateNextTable(string previousTableUid, ITableInfo table)
        => throw new NotSupportedException("CreateNextTable is not implemented by this session");

    Task SendTableSwap(string ticket)
        => throw new NotSupportedException("SendTableSwap is not implemented by this session");

    /// <summary>
    /// These defaults finish at once and do nothing, so callers cannot tell whether anything was
    /// sent.
    /// </summary>
    Task SendEndTable(List<GameScore> scores) => Task.CompletedTask;

    Task SendQueryState() => Task.CompletedTask;

    /// <summary>
    /// Default does nothing.
    /// </summary>
    void MarkLobbySession() { }

    /// <summary>
    /// Subscriptions are silently dropped unless the session overrides add and remove, so handlers
    /// may never run.
    /// </summary>
    event TableGoneDetectedHandler? TableGone {
        add { }  // default no-op so non-graph fakes don't have to opt in
        remove { }
    }
    event TableSwapDetectedHandler? TableSwapped {
        add { }  // default no-op so non-graph fakes don't have to opt in
        remove { }
    }
}
