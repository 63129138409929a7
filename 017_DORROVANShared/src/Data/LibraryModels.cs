// Shared models for Library and Entitlements components
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Data;

// === Debug Session Statistics ===

public class LibraryDebugSessionStats
{
    public string ServerUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string UserUid { get; set; } = "";

    // Catalog stats
    public bool CatalogSystemAvailable { get; set; }
    public int ProjectsLoaded { get; set; }
    public int ManifestsLoaded { get; set; }
    public int TotalFolders { get; set; }
    public string? SelectedProjectName { get; set; }
    public string? SelectedFolderName { get; set; }

    // Request history
    public List<string> RequestHistory { get; set; } = new();
}

public class DataTreeStats
{
    public int TotalNodes { get; set; }
    public int RootNodes { get; set; }
    public int LoadedNodes { get; set; }
    public int StaleNodes { get; set; }
    public int ExpiredNodes { get; set; }
    public int ErrorNodes { get; set; }
    public int TotalNodesCreated { get; set; }
    public int TotalNodesInvalidated { get; set; }
    public int TotalNodesRemoved { get; set; }

    public override string ToString()
    {
        return $"Total: {TotalNodes}, Roots: {RootNodes}, Loaded: {LoadedNodes}, " +
               $"Stale: {StaleNodes}, Expired: {ExpiredNodes}, Errors: {ErrorNodes}";
    }
}

// ========== DECK ORGANIZATION DATA STRUCTURES ==========

public class DeckOrganizationData
{
    /// <summary>
    /// Starts at 1. Other values are not checked here.
    /// </summary>
    public int Version = 1;
    public string DefaultSetId = string.Empty;
    public List<DeckCardSet> Sets = new();
}

public class DeckCardSet
{
    public string Id = string.Empty;
    public string Name = string.Empty;
    public List<DeckCardRef> Cards = new();
}

public class DeckCardRef
{
    public string CardInstancePath = string.Empty;
    /// <summary>
    /// Sort key within a set. Uniqueness and contiguity are not enforced here.
    /// </summary>
    public int Order = 0;
}

/// <summary>
/// Centralized constants and utilities for library item types.
/// </summary>
public static class LibraryItemTypes
{
    // Type constants
    public const string Image = "Image";
    public const string Symbol = "Symbol";
    public const string CardTemplate = "CardTemplate";
    /// <summary>
    /// Lowercase, unlike most constants. GetCssClass lower-cases its input, so either casing
    /// matches there.
    /// </summary>
    public const string DeckComposer = "deckcomposer";
    public const string CardSize = "cardsize";
    public const string Deck = "Deck";
    public const string DeckRelease = "DeckRelease";
    public const string Playfield = "Playfield";
    public const string Dice = "Dice";
    public const string Token = "Token";
    public const string Playmat = "Playmat";
    public const string Board = "Board";
    public const string Rules = "Rules";
    public const string Ai = "AI";
    public const string Html = "HTML";
    public const string Unknown = "Unknown";
    public const string Widget = "Widget";
    public const string File = "File";

    /// <summary>
    /// Gets the CSS class for a library item type.
    /// </summary>
    public static string GetCssClass(string? itemType)
    {
        // Input is compared case-insensitively via ToLowerInvariant. Null and unlisted types,
        // including Deck, Widget and Playfield, map to "default".
        return itemType?.ToLowerInvariant() switch
        {
            "cardtemplate" => "cardtemplate",
            "deckcomposer" => "deckcomposer",
            "image" => "image",
            "symbol" => "symbol",
            "cardsize" => "cardsize",
            "dice" => "dice",
            "token" => "token",
            "playmat" => "playmat",
            "board" => "board",
            "rules" => "rules",
            "ai" => "ai",
            "html" => "html",
            _ => "default"
        };
    }

    /// <summary>
    /// Gets the display name for an EnvelopeType.
    /// </summary>
    public static string GetDisplayName(EnvelopeType type)
    {
        // Several envelope types collapse to File, so this mapping cannot be reversed uniquely.
        // DeckComposer shows as Deck, not as the DeckComposer constant.
        return type switch
        {
            EnvelopeType.Image => Image,
            EnvelopeType.Symbol => Symbol,
            EnvelopeType.CardTemplate => CardTemplate,
            EnvelopeType.CardSize => File,
            EnvelopeType.DeckComposer => Deck,
            EnvelopeType.DeckRelease => DeckRelease,
            EnvelopeType.GameProject => File,
            EnvelopeType.Playfield => Playfield,
            EnvelopeType.Widget => Widget,
            EnvelopeType.Dice => Dice,
            EnvelopeType.Token => Token,
            EnvelopeType.Playmat => Playmat,
            EnvelopeType.Board => Board,
            EnvelopeType.Rules => Rules,
            EnvelopeType.Ai => Ai,
            EnvelopeType.Html => Html,
            _ => File
        };
    }

    /// <summary>
    /// Determines if an envelope type can have a custom thumbnail applied.
    /// </summary>
    public static bool CanHaveCustomThumbnail(EnvelopeType type)
    {
        // Image and Symbol display as their own picture, so only they refuse a custom thumbnail.
        return type switch
        {
            EnvelopeType.Image => false,
            EnvelopeType.Symbol => false,
            _ => true
        };
    }

    /// <summary>
    /// Determines if an envelope type displays as its actual image/thumbnail rather than an icon.
    /// </summary>
    public static bool IsImageOrSymbol(EnvelopeType type)
    {
        return type == EnvelopeType.Image || type == EnvelopeType.Symbol;
    }

    /// <summary>
    /// Determines the type of an asset file based on its path
    /// Checks for envelope files first, then falls back to extension based detection
    /// </summary>
    /// <param name="assetPath">Path to the asset file</param>
    /// <param name="catalogType">Optional type hint from catalog</param>
    /// <returns>Normalized asset type string</returns>
    public static string ClassifyAssetPath(string? assetPath, string? catalogType = null)
    {
        if (string.IsNullOrEmpty(assetPath))
            return File;

        // Check if this is an envelope file first
        var envelopeType = EnvelopePaths.GetEnvelopeType(assetPath);
        // Envelope detection wins over the extension, so an envelope path is never classified by
        // its extension.
        if (envelopeType.HasValue)
        {
            return GetDisplayName(envelopeType.Value);
        }

        // Fall back to extension based detection for non-envelope files
        var extension = Path.GetExtension(assetPath)?.ToLowerInvariant();

        return extension switch
        {
            // Image formats - classify as Image type for envelope conversion
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => Image,
            // SVG is classified as a symbol
            ".svg" => Symbol,
            ".html" => Html,
            ".json" when catalogType == "cardtemplates" => CardTemplate, // Legacy template files
            ".json" => "JSON", // Generic JSON
            ".dorrovan" => "Game File",
            ".yml" or ".yaml" => "Configuration",
            ".cs" => "Script",
            ".dll" => "Plugin",
            ".txt" => "Text",
            ".xml" => "XML",
            _ => File
        };
    }

    /// <summary>
    /// Determines if a type can accept thumbnail drops (used by drag-and-drop).
    /// Works with both EnvelopeType enum values and string representations.
    /// </summary>
    public static bool CanAcceptThumbnailDrop(string displayType)
    {
        if (string.IsNullOrEmpty(displayType))
            return false;

        // Handle special cases first
        var lowerType = displayType.ToLowerInvariant();
        // These names are accepted even though they match no display name.
        if (lowerType == "gameproject" || lowerType == "project" || lowerType == "imagecollection")
            return true;

        // Check against EnvelopeType enum display names
        foreach (EnvelopeType envelopeType in Enum.GetValues(typeof(EnvelopeType)))
        {
            // Matches either the display name or the enum name. Because display names repeat, the
            // first enum value in declaration order decides. "File" therefore resolves to
            // whichever File-mapped type is declared first.
            if (string.Equals(GetDisplayName(envelopeType), displayType, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(envelopeType.ToString(), displayType, StringComparison.OrdinalIgnoreCase))
            {
                return CanHaveCustomThumbnail(envelopeType);
            }
        }

        return false;
    }

    /// <summary>
    /// Determines if a type is actually an envelope that can have embedded thumbnails.
    /// Used for checking if we need to extract thumbnails from JSON.
    /// </summary>
    public static bool IsEnvelopeWithThumbnail(string displayType)
    {
        // Unlike CanAcceptThumbnailDrop, this has no project or image collection special cases, so
        // those names return false here.
        if (string.IsNullOrEmpty(displayType))
            return false;

        foreach (EnvelopeType envelopeType in Enum.GetValues(typeof(EnvelopeType)))
        {
            if (string.Equals(GetDisplayName(envelopeType), displayType, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(envelopeType.ToString(), displayType, StringComparison.OrdinalIgnoreCase))
            {
                return CanHaveCustomThumbnail(envelopeType);
            }
        }

        return false;
    }
}
