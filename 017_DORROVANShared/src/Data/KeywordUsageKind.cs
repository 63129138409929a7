namespace DORROVAN.Shared.Data;

/// <summary>
/// What a templates keyword binding does to its keyword. Stored on <see cref="KeywordUsage"/>.
/// </summary>
public enum KeywordUsageKind
{
    /// <summary>The template binds the keyword as a deck field (an attribute / attributable).</summary>
    DeckBinding = 0,

    /// <summary>A keyword or image-element expression references the keyword.</summary>
    Formula = 1,

    /// <summary>The keyword is the source of a static card value.</summary>
    CardValue = 2,

    /// <summary>The keyword supplies the Data value for a stored custom spreadsheet column.</summary>
    SpreadsheetColumn = 3,

    /// <summary>A deck attribute or attributable's explicit DeckAttributeKeyword props.KeywordId link.</summary>
    DeckAttribute = 4,

    /// <summary>A shared attribute's explicit props.KeywordId link.</summary>
    SharedAttribute = 5,

    /// <summary>A template attribute's static value source is keyword-bound (props.KeywordId link, deck-generation-time resolution).</summary>
    TemplateAttributeDefault = 6
}
