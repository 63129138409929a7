namespace DORROVAN.Core.Component;

internal static class PrimitiveTypeExtensions
{
    /// <summary>
    /// The component-type name the DTOs (UIUpdate, DorrovanComponentInfo) carry, e.g. "Label" or
    /// "DeckOfCards": the primitive's own name.
    /// </summary>
    public static string GetComponentDTOName(this DorrovanPrimitiveType type) => type.ToString();
}
