namespace lanrovel.shared.BGUI;

/// <summary>
/// Stages of a client session; the enum defines no transitions between them, so callers decide the
/// order.
/// </summary>
public enum State
{
    Starting,
    ListTables,
    LeaveTable,
    InTable,
    InGame,
    EndTable,
    Quit,
    // The table session states of lanrovel.client.FSM (LobbyInGameImpl).
    OutOfGame,
    InLobby,
    WaitingPlayers,
    InGameEnded,
    Exited
}
