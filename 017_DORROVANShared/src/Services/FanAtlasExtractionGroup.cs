using System.Collections.Generic;

namespace DORROVAN.Shared.Services;

/// <summary>Cards that share an atlas image and can be extracted in one decode.</summary>
public sealed class FanAtlasExtractionGroup
{
    /// <summary>
    /// Grouping compares this array by reference, so equal contents in separate arrays form
    /// separate groups.
    /// </summary>
    public byte[] ImageBytes = System.Array.Empty<byte>();
    /// <summary>
    /// CardIndexes and Slices are parallel: the entry at each position belongs to the same card.
    /// </summary>
    public readonly List<int> CardIndexes = new();
    public readonly List<AtlasSlice> Slices = new();
}
