namespace DORROVAN.Shared.Data;

/// <summary>
/// Selects which color slot to read when resolving a block's color via
/// <see cref="IBlockResolver"/>. Generalises the cross-reference mechanism for
/// <see cref="BlockColor"/> (cf. <c>CardElementData.UseBlockColorFor</c>)
/// to a <c>(blockId, slot)</c> tuple so any surface with a slot can cross-reference
/// another block's corresponding slot.
/// </summary>
public enum ColorSlot
{
    /// <summary>Main fill color of a block's body. The historical default.</summary>
    Fill,

    /// <summary>Block border / stroke color. Resolves through Block.BorderColor.</summary>
    Stroke
}
