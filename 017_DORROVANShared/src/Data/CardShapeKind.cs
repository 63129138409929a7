namespace DORROVAN.Shared.Data;

/// <summary>
/// Rectangle is zero, so an unset shape kind reads as Rectangle.
/// </summary>
public enum CardShapeKind
{
    Rectangle,
    Circle,
    Oval,
    Triangle,
    Diamond,
    Hexagon,
    ElongatedHexagon,
    Octagon,
    Polygon,
    Custom,
}
