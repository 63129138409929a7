using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    // The channel-0 private room's pending profile details correction. It lives inside
    // the private info (the 20_8_0_0 record) under the private_ prefix and is kept in
    // the private response only while present, so a local inspection tool can examine a
    // correction pending in the database even though the room is not served, and is
    // removed once the correction is decided. A member shares a decision and copies the
    // approved change to the destinations through the reserved columns of node 20's
    // organization-member channel record 100 (general for every member, ambassador for
    // the ambassadors only), which a copy's target column gates; until then the
    // correction is examined here, and an ambassador approving it shares through the
    // ambassador destination. Changes to the uid, the aggregate_payload and the
    // validation status do not pass through this review; the managed owner_uid keeps
    // its own dedicated process.

    /// <summary>
    /// Status values of a channel-0 profile details correction.
    /// </summary>
    public static class ProfileChangeStatuses
    {
        /// <summary>
        /// These strings are the stored and wire values. Changing one leaves existing records
        /// holding a status that IsValid then rejects.
        /// </summary>
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
        public const string Withdrawn = "withdrawn";

        /// <summary>
        /// IsValid reads only this array, so any new status constant must be added here as well or
        /// it will never validate.
        /// </summary>
        public static readonly string[] All = { Pending, Approved, Rejected, Withdrawn };

        /// <summary>
        /// Array.IndexOf uses ordinal string equality, so "Pending" or " pending" is invalid. A
        /// null status returns false instead of throwing.
        /// </summary>
        public static bool IsValid(string? status) =>
            status != null && System.Array.IndexOf(All, status) >= 0;
    }

    /// <summary>
    /// Body of <c>POST /player_info/{userUid}/profile-change-request/request</c>.
    /// Both fields are required and a user has at most one pending correction; a new
    /// submission replaces the pending one (erasing its decision) and resets it to
    /// pending.
    /// </summary>
    public class ProfileChangeSubmitRequest
    {
        /// <summary>Longest accepted self description (matches the account profile operation).</summary>
        public const int SelfDescriptionMaxLength = 2000;

        /// <summary>Longest accepted BoardGameGeek handle.</summary>
        public const int BggHandleMaxLength = 64;

        /// <summary>The user's self description, in full (not merged with the current one).</summary>
        [JsonProperty("self_description", Order = 1)]
        public string SelfDescription { get; set; } = "";

        /// <summary>The user's declared BoardGameGeek handle.</summary>
        [JsonProperty("bgg_handle", Order = 2)]
        public string BggHandle { get; set; } = "";

        /// <summary>Designer declaration, as the account profile operation's.</summary>
        [JsonProperty("designer", Order = 3)]
        public bool Designer { get; set; }
    }

    /// <summary>
    /// Body of the member approve and reject routes
    /// (<c>/player_info/{userUid}/profile-change-request/approve</c> / <c>/reject</c>).
    /// </summary>
    public class ProfileReviewDecision
    {
        /// <summary>Longest accepted decision comment.</summary>
        public const int CommentMaxLength = 512;

        /// <summary>
        /// Optional member comment recorded with the decision, as the
        /// quiz-question moderation recorded its comment.
        /// </summary>
        [JsonProperty("comment", Order = 1)]
        public string? Comment { get; set; }
    }
}
