using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

/// <summary>
/// Action uses default! and so starts null despite its type; always set it, or build entries with
/// Of.
/// </summary>
[Serializable]
public sealed class LegalMove
{
    /// <summary>
    /// The host's executable action: PlayCard → Move;
    /// ClickButton → (containerIndex, groupIndex, sequenceIndex) coordinates;
    /// RunManipulation → functionUid + string args + context.
    /// </summary>
    public AutoplayAction Action { get; set; } = default!;

    /// <summary>Ordering key within a LegalMoveSet.</summary>
    public long SortKey { get; set; }

    /// <summary>Human-facing tell; names the specific card(s)/location(s) the move involves.</summary>
    public string Label { get; set; } = "";

    /// <summary>Cards to highlight when this becomes the hint.</summary>
    public IReadOnlyList<string> HighlightGuids { get; set; } = Array.Empty<string>();

    /// <summary>Cells to highlight when this becomes the hint.</summary>
    public IReadOnlyList<CardLocation> HighlightCells { get; set; } = Array.Empty<CardLocation>();

    /// <summary>State-changing moves the host would play if this entry is committed.</summary>
    public IReadOnlyList<Move> Moves { get; set; } = Array.Empty<Move>();

    /// <summary>Where to aim a button hint.</summary>
    public CardLocation? ClickTarget { get; set; }

    /// <summary>
    /// Sub-sort that discriminates moves by declared intent (higher first); a strategy can
    /// use it as a tiebreak. 0 = undeclared.
    /// </summary>
    public double Score { get; set; }

    /// <summary>Build one entry.</summary>
    public static LegalMove Of(AutoplayAction action, long sortKey, string label = "",
                               IReadOnlyList<string>? highlight = null, double score = 0)
        => new()
        {
            Action = action,
            SortKey = sortKey,
            Label = label,
            HighlightGuids = highlight ?? Array.Empty<string>(),
            Score = score,
        };
}
