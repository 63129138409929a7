namespace DORROVAN.Shared.Services;

/// <summary>
/// One diagnosable system's worth of state. <see cref="Entries"/>
/// covers each retaining-shaped field: name + count + optional
/// bound + optional warning string.
/// </summary>
public class DiagnosticSnapshot
{
    /// <summary>Short identifier — typically a service-type prefix:
    /// "VPlayerOpsBridge", "EmbeddedPlatformOps", "DeckEditorContext",
    /// "DeckComposerState", etc.</summary>
    public string SystemName;

    /// <summary>
    /// Starts empty rather than null, so sources can append rows directly.
    /// </summary>
    public List<DiagnosticEntry> Entries = new();
}

/// <summary>
/// One named counter or container size within a system. Used to
/// enumerate every retaining-shape field as a flat row in the
/// dump output.
/// </summary>
public class DiagnosticEntry
{
    /// <summary>Field name. Keep stable so /memory output is greppable
    /// across DORROVAN versions; renaming a field invalidates any tooling
    /// keyed off the old name.</summary>
    public string Name;

    /// <summary>Current entry count. -1 means "not tracked at this
    /// field granularity".</summary>
    public int Count;

    /// <summary>Optional bound parameter — e.g. <c>BoundedChannelFullMode.DropOldest</c>'s
    /// capacity. Set when this field surfaces a BoundedChannel's
    /// ring-buffer parameters; null otherwise.</summary>
    public int? MaxSize;

    /// <summary>Operator-facing flag — true when this field has a
    /// backpressure policy (BoundedChannel ring buffer, etc.). False
    /// for unbounded shapes like grow-until-process subscriber
    /// dictionaries.</summary>
    public bool IsBounded;

    /// <summary>Optional text warning when an operator should look
    /// closer — e.g. "grows monotonically with deck loads". Empty
    /// for routine entries.</summary>
    public string? Warning;

    /// <summary>Best-effort byte-size estimate. -1 means "not estimated".</summary>
    public long EstimatedBytes = -1;
}
