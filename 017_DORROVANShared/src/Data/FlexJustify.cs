namespace DORROVAN.Shared.Data;

public enum FlexJustify
{
    /// <summary>
    /// Start is 0, so a default FlexJustify is Start.
    /// </summary>
    Start,
    Center,
    End,
    SpaceBetween,
}
