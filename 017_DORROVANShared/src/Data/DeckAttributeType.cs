namespace DORROVAN.Shared.Data;

/// <summary>
/// Legacy attribute types retained for compatibility.
/// Active generation uses Keywords; Values are converted into deck-local Keywords on load.
/// </summary>
public enum DeckAttributeType
{
    /// <summary>Text attribute (maps to LabelImage in template)</summary>
    Text,
    /// <summary>Number attribute (maps to original playing card values)</summary>
    Number,
    /// <summary>Image attribute (maps to original playing card images)</summary>
    Image,
    /// <summary>Symbol attribute (maps to original playing card symbols)</summary>
    Symbol,
    /// <summary>Color attribute (maps to TemplateColor selector - finite list only)</summary>
    Color
}
