/*
 * Three alignment enums, nested in LayoutInfo: a seven-value general Alignment and separate
 * three-value horizontal and vertical sets.
 */
namespace lanrovel.plugins.models;

public class LayoutInfo
{
    public enum Alignment
    {
        Top,
        Bottom,
        Left,
        Right,
        Center,
        Automatic,
        Baseline
    }
    
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right
    }
    
    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }
}
