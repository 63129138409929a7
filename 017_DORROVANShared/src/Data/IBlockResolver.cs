namespace DORROVAN.Shared.Data;

/// <summary>
/// Abstraction for looking up block colors from another view model.
/// Avoids tight coupling between color resolution and block manager implementations.
/// </summary>
public interface IBlockResolver
{
    /// <summary>
    /// Tries to find a block by GUID and return its color for the requested slot.
    /// Returns null if the block is not found, doesn't implement IBlockColorResolver,
    /// or the slot doesn't carry a color implementation.
    /// </summary>
    /// <param name="blockId">The BaseViewModel.UID of the block to look up</param>
    /// <param name="slot">The color slot to read (Fill, Stroke, etc.)</param>
    BlockColor? TryGetBlockColor(string blockId, ColorSlot slot);
}
