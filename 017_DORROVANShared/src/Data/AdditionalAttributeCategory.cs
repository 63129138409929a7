namespace DORROVAN.Shared.Data;

/// <summary>
/// Categories of additional attributes that can be attached to asset references in card templates.
/// </summary>
public enum AdditionalAttributeCategory
{
    /// <summary>Pip visual symbol for keyword value elements (for example Red Heart).</summary>
    PipSymbolKeyword,
    /// <summary>ColorSet selection for keyword value color slots.</summary>
    ColorSet,
    /// <summary>Color keyword selection for keyword value color slots.</summary>
    ColorAttribute
}
