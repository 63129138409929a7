using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.shared.ClientServer.Models;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// The reseat map for opening an open table (see GAMEPLAY_OPEN_SEATING.md). Keep the roster players
    /// (host at their seat, everyone else renumbered deterministically), free-team the
    /// observers, seat the excluded bots. Nobody leaves a seat except to team. The cosmetic
    /// PlayerSlot fix-up isn't ours: a seat's card + roster record win on reconnect, and a
    /// ReseatPlayerClientOperation re-snaps the board. Pure - the host workflow client
    /// applies the result and owns the consequences.
    /// </summary>
    public static class OpenSeating
    {
        /// <param name="roster">room roster + saved seats (host claims, held pre-patch clients), usernames resolved</param>
        /// <param name="hostUid">the opener</param>
        /// <param name="humanSeats">every seat a human claims, plus the host's current one, ascending</param>
        /// <returns>the seat map (1-based), or null if there'd be no one to reseat</returns>
        public static List<AllocatedPlayer> Reseat(IReadOnlyList<GamePlayer> roster, string hostUid, IReadOnlyCollection<int> humanSeats)
        {
            // Roster players only: the saved seats the host claimed for held pre-patch clients
            // hold a seat but aren't GAME players (absent from the client's game roster, so not
            // ours to map) - observers and fresh unclaims sit outside the range too.
            var players = roster.Where(p => p.Index > 0 && !string.IsNullOrEmpty(p.UserUid) && !string.Equals(p.JoinedAs, "observer", StringComparison.OrdinalIgnoreCase)).ToList();
            // Duplicate seat numbers in humanSeats collapse here, so a seat is kept or handed out
            // at most once.
            var humans = new HashSet<int>(humanSeats);
            var keep = new List<AllocatedPlayer>();
            var extras = new List<GamePlayer>();

            // Only the first roster entry matching the host uid is pinned; any later duplicate of
            // the host is dropped, not reseated as an extra.
            var host = players.FirstOrDefault(p => p.UserUid == hostUid);
            if (host != null) keep.Add(Alloc(host, host.Index));

            // Others by resolved index (a bot's own value discarded to 0 by the share mapping):
            // each seat's first claimant vouches for it; the rest (and any duplicate seat) are extras.
            foreach (var lane in players.Where(p => p.UserUid != hostUid).GroupBy(p => p.Index).OrderBy(g => g.Key))
            {
                // A "created" claimant sorts ahead of any other status, then the earliest status
                // change wins, so the same roster always keeps the same claimant.
                var claims = lane.OrderBy(p => p.PlayerStatus == "created" ? 0 : 1).ThenBy(p => p.LastStatusChange).ToList();
                bool everyoneLeft = claims[0].PlayerStatus == "created"; // a real claimant, though maybe not this session
                // A lane sharing the host's index always goes whole to extras, since the host
                // already holds that seat.
                if (host == null || lane.Key != host.Index)
                {
                    // Seat kept: a human's field survives; a bot's game defaults run.
                    if (everyoneLeft || humans.Contains(lane.Key))
                    {
                        keep.Add(Alloc(claims[0], lane.Key));
                        extras.AddRange(claims.Skip(1));
                        continue;
                    }
                }
                // Unkept lanes (not created, not a human seat) and the host-shared lane both feed
                // the extras pool in full.
                extras.AddRange(claims);
            }

            // No extras means every roster player already sits where they will stay, so the caller
            // gets null and applies nothing.
            if (extras.Count == 0) return null;

            // Only seats listed in humanSeats are ever handed out, lowest first; seats outside
            // that list are never filled here.
            var free = new Queue<int>(humanSeats.Where(s => keep.All(a => a.PlayerIndex != s)).OrderBy(s => s));
            // Oldest status change is seated first. With humanSeats {1,2,3}, host at 1, kept at 2
            // and extras A (older) and B, A gets 3 and B is left out of the map.
            foreach (var extra in extras.OrderBy(p => p.LastStatusChange))
            {
                // Extras beyond the free seats are omitted from the result rather than failing the
                // whole reseat.
                if (free.Count == 0) break;
                keep.Add(Alloc(extra, free.Dequeue()));
            }
            // Ascending seat order regardless of insertion order, so the host's entry is not
            // necessarily first.
            return keep.OrderBy(a => a.PlayerIndex).ToList();
        }

        /// <param name="seat">1-based resolved index (a bot never carries its own value)</param>
        /// <param name="p">the claimant</param>
        private static AllocatedPlayer Alloc(GamePlayer p, int seat) => new AllocatedPlayer
        {
            UserUid = p.UserUid,
            PlayerIndex = seat,
            Username = p.Username ?? ""
        };
    }
}
