namespace DORROVAN.Shared.Data;

/// <summary>
/// The one function every write path calls before putting a recipe somewhere durable.
/// </summary>
/// <remarks>
/// A recipe the strict reader accepts is stored in its canonical form; one it rejects is stored
/// migrated, together with the issues the reader found.
/// </remarks>
public static class SetupTimelineSaveGate
{
    /// <param name="json">The recipe as the caller wants it stored.</param>
    public static Outcome Check(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            // Success stores the canonical form, not the caller's text, with an empty issue list.
            return new Outcome(SetupTimelineStrictReader.Canonical(json), Array.Empty<SetupTimelineIssue>());
        }
        catch (SetupTimelineFormatException ex)
        {
            // On rejection the migrated text is stored even if migration changed nothing.
            return new Outcome(SetupTimelineMigration.Apply(json), ex.Issues);
        }
    }

    public sealed record Outcome(string Stored, IReadOnlyList<SetupTimelineIssue> Departures)
    {
        /// <summary>The strict reader reported no issues.</summary>
        public bool Fits => Departures.Count == 0;
    }
}
