namespace DORROVAN.Shared.Data
{
    /// <summary>One authorable-playfield entry - the unit this side reads from the dorrovan.projects
    /// playfields collection. Envelopes (the connect gate's queries) are a separate store:
    /// MapsCollectionExport's map definitions at it+1, the deck information at it+4.</summary>
    /// <param name="EnvelopeId">The display's bare uid - what playfield references bind by.</param>
    /// <param name="Name">Truncated to the provider's 16-char metadata cap.</param>
    /// <param name="CardName">From the single project-scope init's JSON (no definition read) - the
    /// property is <c>NameForCard</c> (the file key <c>CardName</c> kept as an unapplied declaration for the
    /// import direction); absent is the same as empty, the launcher's fallback being the name -
    /// so the armed path reads zero property content for a whole-project listing.</param>
    /// <param name="Problem">Non-null when the playfield's definition row is missing or
    /// unreadable - the project it will load from can't open or the file is gone. The
    /// tested player branch reports it where the playfield is chosen instead of connecting
    /// into a compile failure.</param>
    public sealed record ProjectPlayfield(string EnvelopeId, string Name, string CardName, string Problem);
}
