using System;
using System.Text.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// How many seats a playfield is designed for. The play clients' own rule: an
    /// AddPlayerStep in the playfield's timeline names a seat that setup fills, so the
    /// count is the timeline's - the turn order placed exactly the composed seats (setup
    /// fills to the maximum count and removes what the timeline didn't). A board config's
    /// slots are the wrong measure: templates carry a full eight slots under differently
    /// shaped timelines, and the default "3 player" one carries none at all. With no
    /// timeline, the count stands (the designers' layout guidance).
    /// </summary>
    public static class PlayfieldSeats
    {
        /// <summary>
        /// Hard seat ceiling of the architecture, not a playfield's choice: the table runs to eight, and
        /// every seat-varying structure underneath - WealthTangoPlayerView's eager eight-slot
        /// construction, PlayerCardSceneCoordinator's fixed circle and fan - is sized to it.
        /// A declared count above eight is a file error. The load gate runs the same rule.
        /// </summary>
        public const int MaxSeats = 8;

        /// <summary>
        /// The steps count wins over numberOfPlayers whenever it is positive; zero steps means
        /// unparsable or empty timeline, not zero seats.
        /// </summary>
        public static int Designed(int numberOfPlayers, string setupTimelineJson)
        {
            // No silent wrong: past the hard ceiling the declared count is a file error, not a
            // playfield the title opens to - a defaulted playfield (absent setup json) falls
            // through to the same answer as everything else the reader names.
            int fromSteps = CountAddPlayerSteps(setupTimelineJson);
            // Ten AddPlayerSteps yields 8; the lower bound of 1 is already met since fromSteps is
            // positive.
            if (fromSteps > 0) return Math.Clamp(fromSteps, 1, MaxSeats);
            // Only the timeline path is capped at MaxSeats; a declared count of 12 returns 12, and
            // zero or negative returns 1.
            return Math.Max(1, numberOfPlayers);
        }

        /// <summary>
        /// AddPlayerStep occurrences in a timeline's steps array - 0 when the json won't
        /// parse or holds none. Pure, so logic tests can pin the counting without a file read.
        /// </summary>
        public static int CountAddPlayerSteps(string setupTimelineJson)
        {
            // Null, empty or whitespace json short-circuits to 0 so Parse never sees it.
            if (string.IsNullOrWhiteSpace(setupTimelineJson)) return 0;
            try
            {
                using var doc = JsonDocument.Parse(setupTimelineJson);
                // Property lookup is case-sensitive: a lowercase "steps" or a non-array Steps
                // counts as none.
                if (!doc.RootElement.TryGetProperty("Steps", out var steps) || steps.ValueKind != JsonValueKind.Array) return 0;
                int n = 0;
                foreach (var step in steps.EnumerateArray())
                {
                    // Substring match on the $type string, so any namespace- or assembly-qualified
                    // type name containing AddPlayerStep counts.
                    if (step.ValueKind == JsonValueKind.Object && step.TryGetProperty("$type", out var type) && type.ValueKind == JsonValueKind.String &&
                        (type.GetString() ?? "").Contains("AddPlayerStep", StringComparison.Ordinal)) n++;
                }
                return n;
            }
            catch (JsonException)
            {
                // Only malformed json is swallowed; other exceptions propagate to the caller.
                return 0;
            }
        }
    }
}
