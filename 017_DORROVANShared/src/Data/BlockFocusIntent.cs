namespace DORROVAN.Shared.Data;

/// <summary>
/// Focus behaviour requested when a block gains focus.
/// </summary>
public enum BlockFocusIntent
{
    /// <summary>
    /// None is the default value, 0.
    /// </summary>
    None,
    SelectAll,
    CaretAtPoint,
    WordAtPoint
}
