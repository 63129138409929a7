namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the vertical alignment of text blocks within child blocks.
/// </summary>
public enum PipVerticalAlignment
{
    /// <summary>Align text to the top edge of the child block.</summary>
    Top,
    /// <summary>Center text vertically within the child block.</summary>
    Middle,
    /// <summary>Align text to the bottom edge of the child block.</summary>
    Bottom
}
