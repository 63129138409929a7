namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the visual shape of a block on a playfield.
/// Determines the clickable/hit area and border rendering shape.
/// </summary>
[Serializable]
public enum BlockShape
{
    /// <summary>Standard rectangular block (default)</summary>
    Rectangle,

    /// <summary>Circular block with diameter defined by larger dimension</summary>
    Circle,

    /// <summary>Upward-pointing triangle</summary>
    Triangle,

    /// <summary>5-sided polygon (pentagon)</summary>
    Pentagon,

    /// <summary>6-sided polygon (hexagon)</summary>
    Hexagon,

    /// <summary>8-sided polygon (octagon)</summary>
    Octagon,

    /// <summary>5-pointed star with default parameters</summary>
    Star,

    /// <summary>Semicircle</summary>
    HalfCircle,

    /// <summary>Diamond (rotated square)</summary>
    Diamond,

    /// <summary>Custom shape defined by asset reference (SVG or image)</summary>
    Custom
}
