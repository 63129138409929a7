namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the horizontal alignment of text blocks within child blocks.
/// </summary>
public enum PipHorizontalAlignment
{
    /// <summary>Align text to the left edge of the child block.</summary>
    Left,
    /// <summary>Center text horizontally within the child block.</summary>
    Center,
    /// <summary>Align text to the right edge of the child block.</summary>
    Right
}
