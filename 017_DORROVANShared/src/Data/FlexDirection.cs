namespace DORROVAN.Shared.Data;

public enum FlexDirection
{
    /// <summary>
    /// None is 0, so an unset FlexDirection is None.
    /// </summary>
    None,
    Row,
    Column,
}
