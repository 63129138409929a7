using System.Collections.Generic;

namespace DORROVAN.Shared.Data;

/// <summary>
/// One seat of the open lobby: a joined player OR a bot stand-in.
/// </summary>
public sealed record LobbySeat(int Seat, LobbySeatKind Kind, string Name, string UserUid,
    LobbyBotLevel? BotLevel, bool BotMayStandIn = false)
{
    /// <summary>
    /// A seat counts as filled for every listed kind, bot kinds included, so a bot or replaced seat
    /// fills a seat just as a joined player does. Any other kind, such as an empty or open seat,
    /// leaves it unfilled.
    /// </summary>
    public bool IsFilled => Kind is LobbySeatKind.Host or LobbySeatKind.Joined or LobbySeatKind.ReservedBot or LobbySeatKind.Bot or LobbySeatKind.Replaced;
}

/// <summary>
/// The read-only "waiting for players…" roster view of an open lobby.
/// </summary>
public sealed record GameLobbyView(
    // All seats in seat order.
    IReadOnlyList<LobbySeat> Seats,
    // The game's minimum players to start.
    int MinPlayers,
    // How many seats are filled.
    int FilledCount,
    bool CanStart,
    // The start blocker, when the game cannot start.
    LobbyStartBlocker Blocker,
    IReadOnlyList<string> WaitingFor,
    int MorePlayersNeeded,
    OpenInvitePlayfieldOption Playfield,
    IReadOnlyDictionary<int, LobbyBotLevel> BotDrivenSeats);

/// <summary>
/// What starting a lobby does: the chosen playfield, the ordered player rows and
/// the bot level for each bot seat.
/// </summary>
public sealed record LobbyStartPlan(
    OpenInvitePlayfieldOption Playfield,
    List<AllocatedPlayer> Allocation,
    Dictionary<int, LobbyBotLevel> Bots);
