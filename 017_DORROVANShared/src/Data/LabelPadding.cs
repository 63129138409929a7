namespace DORROVAN.Shared.Data;

public enum LabelPadding
{
    /// <summary>
    /// None is 0 and is what a default LabelPadding holds.
    /// </summary>
    None,
    Small,
    Medium,
    Large,
}
