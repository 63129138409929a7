namespace DORROVAN.Shared.Data;

/// <summary>
/// Typed reference kinds for asset usages.
/// Keep names stable because they are persisted in referral indexes.
/// </summary>
public enum AssetUsageKind
{
    /// <summary>A keyword value references an image, audio, or svg asset.</summary>
    KeywordValue,

    /// <summary>A card-template image element directly references an image asset.</summary>
    ImageElement,

    /// <summary>A card-template symbol element directly references a playing-card symbol asset.</summary>
    SymbolElement,

    /// <summary>A label image attribute will be folded into the image-element asset surface.</summary>
    LabelImage,

    /// <summary>A color keyword-value texture references an image asset.</summary>
    ColorTexture,

    /// <summary>A deck references its card-template history entry.</summary>
    DeckTemplate,

    /// <summary>A deck references its playing-card back image.</summary>
    DeckCardBack,

    /// <summary>A deck includes its card-values file for media attributes.</summary>
    DeckCardValues,

    /// <summary>A deck-owned field explicitly references another library asset.</summary>
    DeckReference
}
