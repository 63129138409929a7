namespace DORROVAN.Shared.Data;

/// <summary>
/// Shared contract for textual card element data (CardElementData and KeywordValueElementData).
/// Allows text serializers, layout builders, and migration services to work with either type
/// through the same interface instead of parallel property-by-property code.
/// </summary>
public interface ITextualElementData
{
    /// <summary>Text to display; empty string when the element renders as an image or symbol instead.</summary>
    string TextContent { get; set; }

    /// <summary>Font library name (e.g. "Roboto", "Impact"). Empty uses downstream fallback.</summary>
    string FontName { get; set; }

    /// <summary>Top-level font size in points for text rendering.</summary>
    float FontSize { get; set; }

    /// <summary>Line height multiplier (1.0 = normal spacing).</summary>
    float LineHeight { get; set; }

    /// <summary>
    /// Text color. Uses <see cref="BlockColor"/> - the unified primitive for every
    /// game rendering color.
    /// </summary>
    BlockColor FontColor { get; set; }

    /// <summary>Horizontal text alignment within the text box.</summary>
    TextAlignment Alignment { get; set; }

    /// <summary>Control auto-sizing behavior. Default false - fixed font size.</summary>
    bool AutoFit { get; set; }

    /// <summary>True if text should render in bold.</summary>
    bool IsBold { get; set; }

    /// <summary>True if text should render in italic.</summary>
    bool IsItalic { get; set; }

    /// <summary>True if text should render with underline decoration.</summary>
    bool IsUnderline { get; set; }

    /// <summary>True if text should render with strikethrough decoration.</summary>
    bool IsStrikethrough { get; set; }
}
