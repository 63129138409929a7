namespace DORROVAN.Shared.Data
{
    /// <summary>A card corner quadrant (<see cref="QuadrantPlacementMath"/>).</summary>
    public enum QuadrantPlacement
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
