using System.Collections.Generic;
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.TablesMgr
{
    /// <summary>
    /// Request body of <c>POST /tables</c> — the table to create. The table must carry
    /// the player count, the playfield and three distinct uids: the game, the variant
    /// and the playground the table belongs to.
    /// </summary>
    public class TableCreateRequest
    {
        /// <summary>
        /// The table to create: player count, playfield (uid plus name), game, variant
        /// and playground uids. Status, seed, per-player data and all creation metadata
        /// are server-assigned and ignored here.
        /// </summary>
        [JsonProperty(Order = 2)]
        public GameTable Table { get; set; } = default!;

        /// <summary>
        /// Optional UID prefix under which the new table's uid is composed.
        /// Only server-internal callers (e.g., PlayGamesMgr) may set this;
        /// for regular calls, leave null so the server default applies.
        /// </summary>
        [JsonProperty(Order = 1)]
        public string? UidPrefix { get; set; }

        /// <summary>
        /// Optional pre-assigned seats created with the table (atomic creation): each
        /// carries the real user and the player index, and must target the creating
        /// user (who becomes the founder) — at most one other seat here. Empty by
        /// default; the server then seats only the founder at index 0. Used by the
        /// channel-opener flow: one seat for the opener, no bots.
        /// </summary>
        [JsonProperty(Order = 3)]
        public List<AllocatedPlayer> PresetPlayers { get; set; } = new List<AllocatedPlayer>();
    }
}
