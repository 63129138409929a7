using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// The channel-0 info base payload: one versioned JSON notepad per user,
    /// holding preferences, profile, a channel-2-derived projection and a
    /// private room of account-administrative fields. Requests and responses
    /// both use the full form; which rooms a reader sees follows the
    /// audience-only whitelist (preferences and profile, authenticated
    /// readers; the profile additionally to anonymous readers, which never see
    /// private). The stored document may hold further rooms the API never
    /// serializes into the response (see PlayerInfoOverlay.Read on read and
    /// OverlayDocs.Dump on log); the FastBitable `20_8_20_210` room remains
    /// reserved for a later slice.
    /// </summary>
    public class PlayerInfo
    {
        /// <summary>
        /// Preferences, Profile and Private are initialized, so a freshly built PlayerInfo
        /// serializes every room as an object. Only PendingProfileChange may be null, when nothing
        /// is pending. The JSON names and Order values fix the wire shape and property order;
        /// changing a name breaks existing readers of stored snapshots.
        /// </summary>
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";

        [JsonProperty("username", Order = 2)]
        public string Username { get; set; } = "";

        /// <summary>Creation date (unix milliseconds); preferences share it, one row per user.</summary>
        [JsonProperty("created_at", Order = 3)]
        public long CreatedAt { get; set; }

        /// <summary>Last modification (unix milliseconds), null until the first modification; maintained by the writer, not derived.</summary>
        [JsonProperty("updated_at", Order = 4)]
        public long UpdatedAt { get; set; }

        /// <summary>Row of the test environment; the read path does not filter it.</summary>
        [JsonProperty("test_entry", Order = 5)]
        public bool TestEntry { get; set; }

        /// <summary>The preferences room serialized into this response.</summary>
        [JsonProperty("preferences", Order = 6)]
        public PlayerPreferences Preferences { get; set; } = new PlayerPreferences();

        /// <summary>The profile room serialized into this response.</summary>
        [JsonProperty("profile", Order = 7)]
        public PublicProfile Profile { get; set; } = new PublicProfile();

        /// <summary>
        /// Profile details correction being examined, while one is pending. It is not
        /// connected to the version: approving does not bump it. Null when nothing is
        /// pending.
        /// </summary>
        [JsonProperty("pending_profile_change", Order = 8)]
        public ProfileChangeRequest? PendingProfileChange { get; set; }

        /// <summary>
        /// The private room — account-administrative fields the audience-only
        /// whitelist keeps off the wire; present so a serialized snapshot of the
        /// base carries the complete payload log tooling inspects, one per
        /// authenticated reader.
        /// </summary>
        [JsonProperty("private", Order = 9)]
        public PlayerPrivateInfo Private { get; set; } = new PlayerPrivateInfo();
    }
}
