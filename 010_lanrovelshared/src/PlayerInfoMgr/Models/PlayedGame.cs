using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>One row of node 20's <c>games</c> table: a table the server tracks.</summary>
    public class PlayedGame
    {
        /// <summary>
        /// The snake_case JSON names and Order values fix the wire shape. A property can be renamed
        /// freely, but changing a JSON name breaks every reader of these rows.
        /// </summary>
        [JsonProperty("table_uid", Order = 1)]
        public string TableUid { get; set; } = "";

        [JsonProperty("game_uid", Order = 2)]
        public string GameUid { get; set; } = "";

        [JsonProperty("variant_id", Order = 3)]
        public int VariantId { get; set; }

        [JsonProperty("name", Order = 4)]
        public string Name { get; set; } = "";

        [JsonProperty("nb_players", Order = 5)]
        public int NbPlayers { get; set; }

        [JsonProperty("ranked", Order = 6)]
        public bool Ranked { get; set; }

        [JsonProperty("privacy", Order = 7)]
        public string Privacy { get; set; } = "";

        [JsonProperty("creator_uid", Order = 8)]
        public string CreatorUid { get; set; } = "";

        /// <summary>Table status — <c>open</c>, <c>closed</c> or <c>deleted</c>.</summary>
        [JsonProperty("status", Order = 9)]
        public string Status { get; set; } = "";

        /// <summary>Server date, unix timestamp in milliseconds.</summary>
        [JsonProperty("created_at", Order = 10)]
        public long CreatedAt { get; set; }

        /// <summary>Set when the game starts.</summary>
        [JsonProperty("started_at", Order = 11)]
        public long? StartedAt { get; set; }

        /// <summary>Set when the game ends.</summary>
        [JsonProperty("ended_at", Order = 12)]
        public long? EndedAt { get; set; }

        /// <summary>Set when the table is deleted.</summary>
        [JsonProperty("deleted_at", Order = 13)]
        public long? DeletedAt { get; set; }

        /// <summary>Date of the table's last event; same value as <c>created_at</c> when there are none.</summary>
        [JsonProperty("last_event_at", Order = 14)]
        public long LastEventAt { get; set; }

        /// <summary>Whether the table is a test-environment entry.</summary>
        [JsonProperty("test_entry", Order = 15)]
        public bool TestEntry { get; set; }

        /// <summary>Name of the playfield — which playscape room the table carries its players to (default, for now).</summary>
        [JsonProperty("playfield_name", Order = 16)]
        public string PlayfieldName { get; set; } = "";

        /// <summary>Uid of the playfield — which playscape room the table carries its players to (default, for now).</summary>
        [JsonProperty("playfield_uid", Order = 17)]
        public string PlayfieldUid { get; set; } = "";

        /// <summary>
        /// The players of the table, one per seat. Carried on every read — the list
        /// view fans the players lookup out across its rows — with the standings
        /// inside each entry. Empty when the history is reported from the clients'
        /// caches instead: the served form always carries the table's players, and
        /// an empty list therefore means exactly that.
        /// </summary>
        [JsonProperty("players", Order = 19)]
        public List<PlayedGamePlayer> Players { get; set; } = new List<PlayedGamePlayer>();
    }

    /// <summary>One row of node 20's <c>players</c> table: a player's account in a table (incl. founder and bots).</summary>
    public class PlayedGamePlayer
    {
        [JsonProperty("player_uid", Order = 1)]
        public string PlayerUid { get; set; } = "";

        [JsonProperty("user_uid", Order = 2)]
        public string UserUid { get; set; } = "";

        [JsonProperty("real_user_uid", Order = 3)]
        public string RealUserUid { get; set; } = "";

        [JsonProperty("player_key", Order = 4)]
        public string PlayerKey { get; set; } = "";

        [JsonProperty("username", Order = 5)]
        public string Username { get; set; } = "";

        [JsonProperty("seat_index", Order = 6)]
        public int SeatIndex { get; set; }

        [JsonProperty("player_status", Order = 7)]
        public string PlayerStatus { get; set; } = "";

        [JsonProperty("joined_as", Order = 8)]
        public string JoinedAs { get; set; } = "";

        [JsonProperty("joined_at", Order = 9)]
        public long JoinedAt { get; set; }

        /// <summary>
        /// This is nullable, so a missing value stays distinct from 0 on the wire; JoinedAt is
        /// always set.
        /// </summary>
        [JsonProperty("left_at", Order = 10)]
        public long? LeftAt { get; set; }

        [JsonProperty("podium", Order = 11)]
        public int Podium { get; set; }

        /// <summary>
        /// NumericScore and ScoreData are separate fields: HideIdentity keeps both, and ScoreData
        /// stays empty until a score is recorded.
        /// </summary>
        [JsonProperty("numeric_score", Order = 12)]
        public int NumericScore { get; set; }

        /// <summary>
        /// Raw text of the backend's <c>score_data</c> column. The default
        /// (full) projection delivers <c>GET /players/field_standings</c>'s
        /// per-seat standings entry verbatim here, so consumers can decode the
        /// field name (or <c>error</c> string) with the standings entry's
        /// existing logic — see that endpoint's documentation for the shape.
        /// Empty when no score has been recorded.
        /// </summary>
        [JsonProperty("score_data", Order = 13)]
        public string ScoreData { get; set; } = "";

        [JsonProperty("bot", Order = 14)]
        public bool Bot { get; set; }

        [JsonProperty("bot_stand_in", Order = 15)]
        public bool BotStandIn { get; set; }

        /// <summary>Player has been hidden (from lists and searches).</summary>
        [JsonProperty("hidden", Order = 16)]
        public bool Hidden { get; set; }

        /// <summary>Date of the player's last event in the table; equal to <c>joined_at</c> when the player had no event.</summary>
        [JsonProperty("active_at", Order = 17)]
        public long? ActiveAt { get; set; }

        /// <summary>
        /// Erases every identity field of the entry, keeping the structural ones
        /// (podium, score, seat, bot flags). Node 20 strips <c>real_user_uid</c> from a
        /// table's players report built for anyone but that player themself; the
        /// field-level reports of a hidden played-game delivery downstream strip further
        /// and build this form locally.
        /// </summary>
        public void HideIdentity()
        {
            // Identity fields are blanked to empty strings, not null, which keeps the non-null
            // convention of the initializers so consumers need no null checks.
            PlayerUid = "";
            UserUid = "";
            RealUserUid = "";
            PlayerKey = "";
            Username = "";
            // SeatIndex, Podium, NumericScore, ScoreData, PlayerStatus, JoinedAs, the timestamps
            // and both bot flags are left as they were. Calling this again changes nothing
            // further.
            Hidden = true;
        }
    }
}
