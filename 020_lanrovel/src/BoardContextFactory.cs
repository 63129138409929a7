using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;

/// <summary>
/// Builds the <see cref="BoardContextForMove"/> that every rule predicate, composition,
/// precondition and post-effect reads as its board, from the engine state behind a
/// state getter and the ledger, label store and roster it is given.
/// </summary>
/// <remarks>
/// The turn history and labels are fresh snapshots per board; the move list is copied.
/// </remarks>
internal sealed class BoardContextFactory
{
    private readonly Func<StateV2?> _state;
    private readonly TurnLedger _ledger;
    private readonly EngineLabelStore _labels;
    private readonly SeatRoster _seats;

    /// <param name="state">Resolves the live <see cref="StateV2"/> (null while unattached).</param>
    /// <param name="ledger">The turn ledger; snapshot per board.</param>
    /// <param name="labels">The label store; snapshot per board.</param>
    /// <param name="seats">The roster; <c>MySeat</c> is the fallback actor when no seat is given.</param>
    public BoardContextFactory(Func<StateV2?> state, TurnLedger ledger, EngineLabelStore labels, SeatRoster seats)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _labels = labels ?? throw new ArgumentNullException(nameof(labels));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
    }

    /// <summary>
    /// A fresh per-move board. With an explicit <paramref name="pieces"/> list, only that
    /// subset is passed on; otherwise an empty list is used. The containers are always the
    /// state's <c>Containers</c>. <paramref name="seat"/> is this move's acting seat; omitted
    /// (<c>null</c>) defaults to <c>MySeat</c>. <paramref name="includeGridRuntimes"/>:
    /// <c>true</c> (default) passes the state's <see cref="StateV2.GridRuntimes"/>,
    /// <c>false</c> passes null.
    /// </summary>
    public BoardContextForMove Create(
        List<(CardLocation location, Card card)>? pieces = null,
        int playerTurnCount = 0,
        int? seat = null,
        bool includeGridRuntimes = true)
    {
        // The getter is called on every Create, so each board reflects the state attached at that
        // moment; with none attached this throws rather than building an empty board.
        StateV2 state = _state() ?? throw new InvalidOperationException(
            "gameStateV2 is not initialized; call REng_GameState_Initialize first");
        List<ContainerDto> targets = state.Containers;
        // A null pieces argument gives an empty list, never the whole board.
        List<(CardLocation location, Card card)> pieceList = pieces ?? new();
        // Copied so moves added to the state later do not show up in a board already handed out; a
        // null list becomes empty.
        List<MoveBase> movesSinceStart = state.MovesSinceStart != null
            ? state.MovesSinceStart.ToList()
            : new List<MoveBase>();
        int turn = playerTurnCount;
        List<Rule_Engine_GameTurn> turnHistory = _ledger.GameSnapshot();
        Dictionary<string, string> labels = _labels.Snapshot();
        // Only a null seat falls back to MySeat; an explicit 0 is kept as the acting seat.
        return BoardContextForMove.CreateCloned(
            targets, pieceList, movesSinceStart, turn, turnHistory, labels, seat ?? _seats.MySeat,
            includeGridRuntimes ? state.GridRuntimes : null);
    }
}
