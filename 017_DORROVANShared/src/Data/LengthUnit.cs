namespace DORROVAN.Shared.Data;

/// <summary>
/// Describes how a length value should be interpreted.
/// Lengths are either stored in millimeters or as a percentage relative to container dimensions.
/// </summary>
public enum LengthUnit
{
    /// <summary>Length is specified in millimeters.</summary>
    Millimeters,

    /// <summary>Length is specified as a percentage of a container (0-100).</summary>
    Percentage
}
