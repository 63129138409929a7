using lanrovel.plugins.models;

namespace DORROVAN.Core.Component;

internal static class PrimitiveTypeExtensions
{
    /// <summary>
    /// The component-type name the DTOs (UIUpdate, DorrovanComponentInfo) carry, e.g. "Label" or
    /// "DeckOfCards": the primitive's own name, with None read as ComponentType.Unknown.
    /// </summary>
    public static string GetComponentDTOName(this DorrovanPrimitiveType type)
    {
        return type == DorrovanPrimitiveType.None ? nameof(ComponentType.Unknown) : type.ToString();
    }
}
