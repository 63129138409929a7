namespace DORROVAN.Shared.Data;

public enum FlexAlign
{
    /// <summary>
    /// Start is 0, so a default FlexAlign is Start.
    /// </summary>
    Start,
    Center,
    End,
    Stretch,
}
