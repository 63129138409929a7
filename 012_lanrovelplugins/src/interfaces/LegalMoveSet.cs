using System;
using System.Collections.Generic;

namespace lanrovel.plugins.interfaces;

[Serializable]
public sealed class LegalMoveSet
{
    /// <summary>
    /// This shared instance has public setters, so changing its Moves or Complete would change the
    /// empty set everywhere.
    /// </summary>
    public static readonly LegalMoveSet Empty = new LegalMoveSet();

    /// <summary>
    /// The legal moves, ordered by sortKey.
    /// </summary>
    public IReadOnlyList<LegalMove> Moves { get; set; } = Array.Empty<LegalMove>();

    /// <summary>true = exhaustive under budget.</summary>
    public bool Complete { get; set; } = true;

    /// <summary>Estimated total number of moves when the set is not complete.</summary>
    public int? EstimatedTotal { get; set; }

    public LegalMoveSet() { }
    public LegalMoveSet(IReadOnlyList<LegalMove> moves, bool complete = true, int? estimatedTotal = null)
    {
        // The list is stored as given and is not sorted here; the caller must supply it already
        // ordered by SortKey.
        Moves = moves;
        Complete = complete;
        EstimatedTotal = estimatedTotal;
    }
}
