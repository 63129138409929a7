using System;
using System.Collections.Generic;
using System.Linq;

using lanrovel.shared.ClientServer.Models;

namespace DORROVAN.Shared.Data;

/// <summary>The pre-game lobby's pure model: the records its view composes, the
/// bot naming+grant convention, and every decision over them that has a right
/// answer — where an occupant lands, which seats must be invited, what starting
/// hands back to the server, who reassembles their game after a refresh.
///
/// <para>Every operation takes the roster and the world it consults as
/// arguments; nothing reads app state. The platform's standing tension is that
/// reviewers and this host must stay byte-identical, so a rule that lived in WPF
/// code would never run on the phone — these types run in both.</para></summary>
public static class GameLobby
{
    /// <summary>The pseudo-user's reserved uid prefix every bot seat's uid starts with.</summary>
    private const string BotUidPrefix = "autoplay:";

    /// <summary>Mirrors pyserver/strategy.py STRATEGIES: what a table with a bot
    /// seat lands in, so play needs no handler.</summary>
    public const string BotStrategy = "highest";

    public static string BotUserUid(string tableUid, int n) => $"{BotUidPrefix}{tableUid}:{n}";

    /// <summary>Integer-token namespace of the platform grant_code family, mirrored
    /// by pyserver/grant_codes.py.</summary>
    public const string GrantAttrLobby = "lobby";

    /// <summary>Open-lobby invites (slot 0), N-use until the table starts.</summary>
    public const string GrantAttrLobbyOpen = "lobby_open";

    /// <summary>The length of a room code.</summary>
    public const int RoomCodeLength = 8;

    /// <summary>The first number above every bot number already in this roster.</summary>
    public static int NextBotNumber(IReadOnlyList<GamePlayer> roster)
    {
        var highest = 0;
        foreach (var p in roster)
        {
            var uid = p.UserUid;
            // Only the part after the last colon counts, so "autoplay:T1:4" gives 4; a non-numeric
            // tail is skipped rather than failing.
            if (IsBotUserUid(uid) && uid.LastIndexOf(':') is var colon && colon >= 0
                && int.TryParse(uid.AsSpan(colon + 1), out var number) && number > highest)
                highest = number;
        }
        // An empty roster or one without bots gives 1; numbers are never reused below the highest,
        // even after gaps.
        return highest + 1;
    }

    public static bool IsBotUserUid(string userUid) => BotPlayers.IsBotUserUid(userUid);

    /// <summary>The whole lobby, values in, values out — the host composes its
    /// own view around this and never needs to rebuild it.</summary>
    public static GameLobbyView Build(
        IReadOnlyList<OpenInvitePlayfieldOption> options,
        IReadOnlyList<GamePlayer> roster,
        IReadOnlyDictionary<int, LobbyBotLevel> holders,
        string hostUid,
        bool started,
        IReadOnlySet<string> standIns = null)
    {
        var sizes = options.Where(o => o.Seats > 0).ToList();
        // Enough seats for the largest playfield and for every occupied index.
        var top = Math.Max(sizes.Count == 0 ? 1 : sizes.Max(o => o.Seats),
                           roster.Count == 0 ? 1 : roster.Max(p => p.Index));
        // No playfield at all -> one seat.
        var smallest = sizes.Count == 0 ? 1 : sizes.Min(o => o.Seats);

        // Observers and index 0 are not seated; when two rows share an index the first one in
        // roster order wins.
        var occupants = roster
            .Where(p => p.Index > 0 && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.Index)
            .ToDictionary(g => g.Key, g => g.First());

        var seats = new List<LobbySeat>();
        // args.botLevels-shaped map for a start: seat -> level, only where a
        // resting bot holds the seat.
        var assigned = new Dictionary<int, LobbyBotLevel>();
        for (var seat = 1; seat <= top; seat++)
        {
            if (!occupants.TryGetValue(seat, out var occupant))
            {
                seats.Add(new LobbySeat(seat, LobbySeatKind.Open, "", "", null, false));
                continue;
            }

            var standIn = standIns?.Contains(occupant.UserUid ?? "") == true;
            var held = holders.TryGetValue(seat, out var level);   // a start forwards it; display shows the bot
            LobbyBotLevel? start = held && (standIn || IsBotUserUid(occupant.UserUid)) ? level : null;
            LobbySeatKind kind;
            if (string.Equals(occupant.UserUid, hostUid, StringComparison.Ordinal))
                kind = LobbySeatKind.Host;
            else if (IsBotUserUid(occupant.UserUid))
            {
                kind = LobbySeatKind.Bot;
                // A bot uid with no holder entry still starts at Medium, so every bot seat always
                // contributes a level to the assigned map.
                start ??= LobbyBotLevel.Medium;
            }
            else if (occupant.PlayerStatus == "active")
                kind = LobbySeatKind.Joined;
            else if (occupant.PlayerStatus == "created")
                kind = start == null ? LobbySeatKind.Reserved : LobbySeatKind.Away;
            else
                kind = start == null ? LobbySeatKind.Forfeited : LobbySeatKind.Replaced;

            // Host, joined and invited seats drop any level here, so only Bot and Replaced seats
            // carry one into the start.
            if (kind is LobbySeatKind.Host or LobbySeatKind.Joined or LobbySeatKind.Reserved or LobbySeatKind.Away)
                start = null;   // only bots and bot-held forfeited seats carry a level into the start
            if (start != null)
                assigned[seat] = start.Value;
            seats.Add(new LobbySeat(seat, kind, occupant.Username ?? "", occupant.UserUid ?? "", start, standIn));
        }

        var filled = seats.Count(s => s.IsFilled);
        // The seats that hold an invite (signed, not arrived) - named in the
        // blocker text.
        var invited = seats.Where(s => s.Kind is LobbySeatKind.Reserved or LobbySeatKind.Away)
                           .Select(s => s.Name).ToList();
        // Only a playfield whose seat count equals the filled count fits; ties pick the name first
        // in case-insensitive order, so the choice is stable.
        var match = sizes.Where(o => o.Seats == filled).OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                         .FirstOrDefault();
        // Counts against the smallest playfield, e.g. smallest 3 with 1 filled needs 2 bots; never
        // negative.
        var botsNeeded = Math.Max(0, smallest - filled);
        // Order matters: a pending invite outranks missing seats, and both outrank a missing
        // playfield. A started table reports no blocker but can never start again.
        var blocker = started ? LobbyStartBlocker.None
            : invited.Count > 0 ? LobbyStartBlocker.AwaitingHumans
            : botsNeeded > 0 ? LobbyStartBlocker.SeatsMissing
            : match == null ? LobbyStartBlocker.NoFittingPlayfield
            : LobbyStartBlocker.None;
        return new GameLobbyView(seats, smallest, filled, !started && blocker == LobbyStartBlocker.None,
            blocker, invited, botsNeeded, match, assigned);
    }

    /// <summary>A ready view → what start forwards: canonical playfield + the
    /// seats filled contiguously from index 1, host first.
    /// Nothing here reads app state.</summary>
    public static LobbyStartPlan PlanStart(GameLobbyView view, string tableUid)
    {
        // The view must be ready and fitted; otherwise starting is refused rather than forwarding
        // a partial plan.
        if (!view.CanStart || view.Playfield == null)
            throw new InvalidOperationException("The lobby cannot start yet.");
        var allocation = new List<AllocatedPlayer>();
        var botLevels = new Dictionary<int, LobbyBotLevel>();
        var next = 1;
        // Seats are renumbered contiguously from 1 with the host first, e.g. host at seat 3 and
        // guests at 1 and 4 become 1, 2 and 3; bot levels follow the new index, not the lobby
        // seat.
        foreach (var seat in view.Seats.Where(s => s.IsFilled)
                                        .OrderBy(s => s.Kind == LobbySeatKind.Host ? 0 : 1)   // index 1 = first in the lobby
                                        .ThenBy(s => s.Seat))
        {
            var index = next++;
            allocation.Add(new AllocatedPlayer { UserUid = seat.UserUid, PlayerIndex = index, Username = seat.Name });
            if (seat.BotLevel is { } level)
                botLevels[index] = level;
        }
        return new LobbyStartPlan(view.Playfield, allocation, botLevels);
    }

    /// <summary>Swap two occupants' indexes, return the new whole allocation —
    /// the host's arrange verb and its tests share this one arithmetic.</summary>
    public static List<AllocatedPlayer> MoveSeat(IReadOnlyList<GamePlayer> roster, int from, int to, string tableUid)
    {
        var allocation = new List<AllocatedPlayer>();
        foreach (var p in roster.Where(p => p.Index > 0
            && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase)))
        {
            // Only the two named indexes trade places; if one is empty the other simply moves.
            // Every other row keeps its index, and shared indexes stay shared.
            var target = p.Index == from ? to : p.Index == to ? from : p.Index;
            allocation.Add(new AllocatedPlayer { UserUid = p.UserUid, PlayerIndex = target, Username = p.Username ?? "" });
        }
        return allocation.OrderBy(a => a.PlayerIndex).ToList();
    }

    /// <summary>The rows a host submits: one per seated, non-observer player row
    /// with a uid, the first row per index; <paramref name="change"/> may
    /// replace the list before it is ordered by index.</summary>
    public static List<AllocatedPlayer> Allocation(
        IReadOnlyList<GamePlayer> roster,
        Func<List<AllocatedPlayer>, List<AllocatedPlayer>> change = null)
    {
        var allocation = roster
            .Where(p => p.Index > 0 && !string.IsNullOrEmpty(p.UserUid)
                && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.Index)
            .Select(g => g.First())
            .Select(p => new AllocatedPlayer { UserUid = p.UserUid, PlayerIndex = p.Index, Username = p.Username ?? "" })
            .ToList();
        // A null result from the change callback falls back to the unchanged list.
        return (change?.Invoke(allocation) ?? allocation).OrderBy(a => a.PlayerIndex).ToList();
    }

    /// <summary>Anybody displaced from a shared index, or sitting beyond
    /// <paramref name="maxSeats"/>, moves into a hole.
    /// Null = no index is shared and none is out of range, nothing to write.</summary>
    public static List<AllocatedPlayer> ResolveCollisions(IReadOnlyList<GamePlayer> roster, string hostUid, int maxSeats)
    {
        var rows = roster.Where(p => p.Index > 0 && !string.IsNullOrEmpty(p.UserUid)
            && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase)).ToList();
        // Returning null here tells the caller there is nothing to write.
        if (!rows.GroupBy(p => p.Index).Any(g => g.Count() > 1) && !rows.Any(p => p.Index > maxSeats))
            return null;   // nothing collides
        var keep = new List<AllocatedPlayer>();
        var loosers = new List<GamePlayer>();
        foreach (var g in rows.GroupBy(p => p.Index).OrderBy(g => g.Key))
        {
            // Who keeps a contested index: host, then bots, then invited rows, then the rest,
            // earliest status change first.
            var ranked = g.OrderBy(p => p.UserUid == hostUid ? 0 : IsBotUserUid(p.UserUid) ? 1
                : p.PlayerStatus == "created" ? 2 : 3)
                .ThenBy(p => p.LastStatusChange).ToList();
            // Every row on an index past maxSeats is displaced, host included.
            if (g.Key > maxSeats)
                loosers.AddRange(ranked);   // stale count, seat no longer exists
            else
            {
                keep.Add(new AllocatedPlayer { UserUid = ranked[0].UserUid, PlayerIndex = g.Key, Username = ranked[0].Username ?? "" });
                loosers.AddRange(ranked.Skip(1));
            }
        }
        // Holes are handed out in ascending order, e.g. maxSeats 4 with 1 and 3 kept frees 2 then
        // 4.
        var free = new Queue<int>(Enumerable.Range(1, maxSeats).Where(i => keep.All(a => a.PlayerIndex != i)));
        // Displaced rows beyond the number of holes are dropped from the result, so the list can
        // be shorter than the seated roster.
        foreach (var m in loosers.Where(m => free.Count > 0))
            keep.Add(new AllocatedPlayer { UserUid = m.UserUid, PlayerIndex = free.Dequeue(), Username = m.Username ?? "" });
        return keep.OrderBy(a => a.PlayerIndex).ToList();
    }

    /// <summary>Reservations to release on start: seated rows outside the
    /// allocation, the host excluded.</summary>
    public static List<string> LeftOut(IReadOnlyList<GamePlayer> roster, IReadOnlyCollection<AllocatedPlayer> allocation, string hostUid)
    {
        var kept = allocation.Select(a => a.UserUid).ToHashSet(StringComparer.Ordinal);
        // A uid is listed once even if it holds several seated rows.
        return roster.Where(p => p.Index > 0 && !string.IsNullOrEmpty(p.UserUid)
                && p.UserUid != hostUid && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase)
                && !kept.Contains(p.UserUid))
            .Select(p => p.UserUid).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Null = every seated roster row is already among the started
    /// rows; otherwise the started rows alone, in index order.</summary>
    public static List<AllocatedPlayer> StartedSeatsOnly(IReadOnlyList<GamePlayer> roster, IReadOnlyCollection<AllocatedPlayer> started)
    {
        var uids = started.Select(a => a.UserUid).ToHashSet(StringComparer.Ordinal);
        // Returns null when no seated, non-observer row with a uid lies outside the started set.
        if (!roster.Any(p => p.Index > 0 && !string.IsNullOrEmpty(p.UserUid) && !uids.Contains(p.UserUid)
            && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase)))
            return null;
        return started.OrderBy(a => a.PlayerIndex).ToList();
    }

    /// <summary>One line per clipboard line about to go out: open seats and bots
    /// mint, a human's line carries their link. The per-seat resolution decisions
    /// are the shared lobby model's, and the platform clipboard write stays
    /// host-side as data out of this plan.</summary>
    public sealed record CopyAllLine(int Seat, bool Mint, string Link, string BotUserUid, LobbyBotLevel? BotLevel);

    /// <summary>The clipboard in terms of seats, values in (tests run without the
    /// platform). The host's own seat is skipped, open seats mint, bots travel
    /// as their names and keep their level, a human's line comes from
    /// <paramref name="linkFor"/> and is left out when it has none.</summary>
    public static List<CopyAllLine> PlanCopyAll(GameLobbyView view, Func<string, string> linkFor)
    {
        var plan = new List<CopyAllLine>();
        foreach (var seat in view.Seats.Where(s => s.Kind != LobbySeatKind.Host).OrderBy(s => s.Seat))
        {
            if (seat.Kind == LobbySeatKind.Open)
                plan.Add(new CopyAllLine(seat.Seat, true, null, "", null));
            else if (seat.Kind == LobbySeatKind.Bot)
                plan.Add(new CopyAllLine(seat.Seat, true, null, seat.UserUid, seat.BotLevel));
            else
            {
                // A human without a link is left off the clipboard entirely instead of getting a
                // minted line.
                var link = linkFor(seat.UserUid);
                if (!string.IsNullOrEmpty(link))
                    plan.Add(new CopyAllLine(seat.Seat, false, link, "", null));
            }
        }
        return plan;
    }

    /// <summary>
    /// Any strength other than "Fast" or "Normal", including null, maps to Hard.
    /// </summary>
    public static LobbyBotLevel LevelForStrength(string strength) => strength switch {
        "Fast" => LobbyBotLevel.Easy, "Normal" => LobbyBotLevel.Medium, _ => LobbyBotLevel.Hard,
    };

    /// <summary>
    /// Easy, Medium and any other level map to "Fast", "Normal" and "Strong", the same names
    /// LevelForStrength reads back.
    /// </summary>
    public static string AutoplayStrength(LobbyBotLevel level) => level switch {
        LobbyBotLevel.Easy => "Fast", LobbyBotLevel.Medium => "Normal", _ => "Strong",
    };

    /// <summary>All open seats one shared link; off unless set.
    /// <see cref="ShowsSharedLink"/> ORs it with the developer preference.</summary>
    public static bool GenericJoinEnabled { get; set; }

    /// <summary>The whole shared-room surface - the Properties card and the lobby
    /// button's link modes: shown when the shared link is on, or for a developer.</summary>
    public static bool ShowsSharedLink(bool isDev) => GenericJoinEnabled || isDev;

    /// <summary>The INVERSE button universe: every button whose mode set is
    /// defined purely by whether the shared room is offered. Shown when the
    /// shared link is off, or for a developer.</summary>
    public static bool ShowsInviteByName(bool isDev) => !GenericJoinEnabled || isDev;

    /// <summary>Everything the office can mint or hand out, at a glance: "Name: code"
    /// lines in the given order, seats without a code left out. Null =
    /// nothing to hand out.</summary>
    public static string AllInvitesText(IEnumerable<(string Name, string Code)> seats)
    {
        // Seats with an empty or null code are skipped; lines are joined with a bare newline, and
        // nothing to hand out gives null, not an empty string.
        var lines = seats.Where(s => !string.IsNullOrEmpty(s.Code)).Select(s => s.Name + ": " + s.Code).ToList();
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>The query a table-row link carries (the client opens it on connect).</summary>
    public static string JoinQuery(string tableUid) => "?join=" + Uri.EscapeDataString(tableUid);

    /// <summary>Lenient lookup view of a pasted code (case, whitespace, separators)
    /// onto its canonical typed form. The redeem is an exact lookup, so an
    /// unnormalized paste would miss its own row.</summary>
    public static string NormalizeRoomCode(string code) => lanrovel.shared.ClientServer.Users.OpenGrantCodes.Normalize(code);

    /// <summary>True once the (normalized) string can be a room code - the joiner's
    /// bar for "worth a scan." Well-formedness is all the gate asks.</summary>
    public static bool IsValidRoomCode(string code) => lanrovel.shared.ClientServer.Users.OpenGrantCodes.IsWellFormed(NormalizeRoomCode(code));
}
