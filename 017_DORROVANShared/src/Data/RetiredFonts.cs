using System;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Fonts that are no longer offered and must be substituted when they
/// still appear in a document.
/// </summary>
public static class RetiredFonts
{
    /// <summary>
    /// Matched as case-insensitive prefixes, so weight or style variants such as "Chowfun Bold" are
    /// caught too; both spaced and hyphenated spellings are listed because names are compared
    /// literally.
    /// </summary>
    private static readonly string[] RetiredFamilyPrefixes =
    [
        "Adobe Garamond",
        "Garamond Premier",
        "Garamond-Premier",
        "AlternateGotNo3D",
        "Alternate Gothic",
        "Chowfun",
        "Chow Fun",
    ];

    public static bool IsRetired(string? fontName)
    {
        // Blank or null names are never treated as retired; ReplaceIfRetired then passes them
        // through.
        if (string.IsNullOrWhiteSpace(fontName)) return false;
        foreach (var prefix in RetiredFamilyPrefixes)
        {
            if (fontName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns Roboto-Medium for retired families; otherwise the name
    /// itself, or an empty string when it is null.
    /// </summary>
    public static string ReplaceIfRetired(string? fontName)
        => IsRetired(fontName) ? "Roboto-Medium" : fontName ?? string.Empty;
}
