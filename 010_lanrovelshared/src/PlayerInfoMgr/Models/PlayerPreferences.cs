using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// The preferences room of the channel-0 info base: UI language and
    /// visibility levels (profile, played games, current game). Read access is
    /// authenticated readers; posting to any other user's data is DENIED
    /// (PLAYER — the base's ACL grants owner write). The visibility fields are
    /// stored verbatim; the profile PATCH additionally restricts
    /// <c>profile_visibility</c> to the values enforcement handles at this slice
    /// (pinned next to the route's audit tests). Defaults match the own-account
    /// page presets: public profile, played games Played with, current game and
    /// favorite games each "Just me". Values are delivered on read and written
    /// on update; enforcement of `played_games_visibility`,
    /// `current_game_visibility` and `favorites_visibility` belongs to the
    /// consuming slices, not the aware read.
    /// </summary>
    public class PlayerPreferences
    {
        /// <summary>UI language tag; verbatim, default 'en'.</summary>
        [JsonProperty("language", Order = 1)]
        public string Language { get; set; } = "en";

        /// <summary>Profile visibility; verbatim, enforced pinned next to the route, default 'public'.</summary>
        [JsonProperty("profile_visibility", Order = 2)]
        public string ProfileVisibility { get; set; } = "public";

        /// <summary>Played games visibility; verbatim, enforcement deferred, default 'played_with'.</summary>
        [JsonProperty("played_games_visibility", Order = 3)]
        public string PlayedGamesVisibility { get; set; } = "played_with";

        /// <summary>Current game visibility; verbatim, enforcement deferred, default 'onlyme'.</summary>
        [JsonProperty("current_game_visibility", Order = 4)]
        public string CurrentGameVisibility { get; set; } = "onlyme";

        /// <summary>Favorite games visibility; verbatim, enforcement deferred, default 'onlyme'.</summary>
        [JsonProperty("favorites_visibility", Order = 5)]
        public string FavoritesVisibility { get; set; } = "onlyme";
    }
}
