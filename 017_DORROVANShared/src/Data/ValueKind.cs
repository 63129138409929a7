namespace DORROVAN.Shared.Data;

/// <summary>
/// Text is 0, so an unset kind reads as Text.
/// </summary>
public enum ValueKind
{
    Text,
    Symbol,
    Number,
    Image,
    Color,
    ColorSet,
    Hex,
    Json,
}
