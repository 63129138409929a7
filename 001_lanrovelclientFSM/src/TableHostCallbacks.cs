/*
 * Declares the delegate signatures for reporting state entry, loss of the current table, table
 * activation, board updates, game end, roster changes and table swaps, along with the
 * TableGoneReason values. The Task-returning handlers let a caller wait for asynchronous work,
 * while the void ones are plain notifications.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.client.FSM;

public delegate void EnterStateHandler(State state);

/// <summary>
/// Reason why the current table is no longer active, relative to the local client.
/// </summary>
public enum TableGoneReason
{
    HostLeft,
    Cancelled,
    Ended,
    ConnectionLost,
    OpenedElsewhere,
}

public delegate void TableGoneHandler(TableGoneReason reason, string detail);

public delegate Task TableActivationHandler(
    ITableInfo table,
    List<IValidTurn> gameTurns,
    List<GamePlayer> players);

public delegate Task BoardUpdatedHandler(
    ITableInfo table,
    List<IValidTurn> gameState,
    List<GamePlayer> players,
    int nextPlayerOrder);

public delegate Task GameEndedHandler(ITableInfo table);

public delegate void PlayersChangedHandler(
    List<GamePlayer> before,
    List<GamePlayer> after);

public delegate void TableSwappedHandler(
    string previousTableUid,
    string nextTableUid,
    string playerUid);
