/*
 * Builds and parses the relative storage paths for envelopes and the files that sit beside them.
 * Envelope files are named envelopes/{id}.{type}.file. GetEnvelopeType reads the type back from
 * that ending, and IsEnvelopeFile, IsValidEnvelopePath and LooksLikeAssetReference all build on
 * it. The other Compose methods put each definition, rules, AI, thumbnail and card-image file in
 * its own folder, keyed by the same id, and the Extract methods strip those folders and suffixes
 * off again. Every path composer returns an empty string, or an empty array, for a null or empty
 * id instead of throwing, so callers must check for empty. No method keeps state between calls.
 */
namespace DORROVAN.Shared.Data;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

public static class EnvelopePaths
{
	/// <summary>
	/// Final suffix shared by every envelope type. It is also listed among the inspectable leaf
	/// extensions, so any envelope path counts as a leaf.
	/// </summary>
	public const string EnvelopeExtension = ".file";

	/// <summary>
	/// Returns envelopes/{id}{typeSuffix}, so id "abc" with Image gives "envelopes/abc.image.file".
	/// An empty id returns before the switch is reached, so an unmapped type only throws when an id
	/// is given.
	/// </summary>
	public static string ComposeEnvelopePath(string envelopeId, EnvelopeType type)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;

		// This suffix table is repeated in GetEnvelopeType, GetEnvelopeExtension and
		// GetAllEnvelopeExtensions. A new EnvelopeType must be added to all four, or paths written
		// for it will not be recognised when read back.
		var typeSuffix = type switch
		{
			EnvelopeType.Image        => ".image" + EnvelopeExtension,
			EnvelopeType.Symbol       => ".symbol" + EnvelopeExtension,
			EnvelopeType.CardTemplate => ".cardtemplate" + EnvelopeExtension,
			EnvelopeType.CardSize     => ".cardsize" + EnvelopeExtension,
			EnvelopeType.DeckComposer => ".deckcomposer" + EnvelopeExtension,
			EnvelopeType.DeckRelease  => ".deckrelease" + EnvelopeExtension,
			EnvelopeType.GameProject  => ".gameproject" + EnvelopeExtension,
			EnvelopeType.Playfield    => ".playfield" + EnvelopeExtension,
			EnvelopeType.Widget       => ".widget" + EnvelopeExtension,
			EnvelopeType.Dice         => ".dice" + EnvelopeExtension,
			EnvelopeType.Token        => ".token" + EnvelopeExtension,
			EnvelopeType.Playmat      => ".playmat" + EnvelopeExtension,
			EnvelopeType.Board        => ".board" + EnvelopeExtension,
			EnvelopeType.Rules        => ".rules" + EnvelopeExtension,
			EnvelopeType.Ai           => ".ai" + EnvelopeExtension,
			EnvelopeType.Html         => ".html" + EnvelopeExtension,
			_ => throw new ArgumentException($"Unknown envelope type: {type}")
		};

		return $"envelopes/{envelopeId}{typeSuffix}";
	}

	/// <summary>
	/// Matches on the ending only, so the folder is not checked here. "x/ABC.Image.FILE" yields
	/// Image because the path is lowercased first, while a bare ".file" or an unknown suffix gives
	/// null.
	/// </summary>
	public static EnvelopeType? GetEnvelopeType(string envelopePath)
	{
		if (string.IsNullOrEmpty(envelopePath))
			return null;

		var lower = envelopePath.ToLowerInvariant();
		if (lower.EndsWith(".image" + EnvelopeExtension)) return EnvelopeType.Image;
		if (lower.EndsWith(".symbol" + EnvelopeExtension)) return EnvelopeType.Symbol;
		if (lower.EndsWith(".cardtemplate" + EnvelopeExtension)) return EnvelopeType.CardTemplate;
		if (lower.EndsWith(".cardsize" + EnvelopeExtension)) return EnvelopeType.CardSize;
		if (lower.EndsWith(".deckcomposer" + EnvelopeExtension)) return EnvelopeType.DeckComposer;
		if (lower.EndsWith(".deckrelease" + EnvelopeExtension)) return EnvelopeType.DeckRelease;
		if (lower.EndsWith(".gameproject" + EnvelopeExtension)) return EnvelopeType.GameProject;
		if (lower.EndsWith(".playfield" + EnvelopeExtension)) return EnvelopeType.Playfield;
		if (lower.EndsWith(".widget" + EnvelopeExtension)) return EnvelopeType.Widget;
		if (lower.EndsWith(".dice" + EnvelopeExtension)) return EnvelopeType.Dice;
		if (lower.EndsWith(".token" + EnvelopeExtension)) return EnvelopeType.Token;
		if (lower.EndsWith(".playmat" + EnvelopeExtension)) return EnvelopeType.Playmat;
		if (lower.EndsWith(".board" + EnvelopeExtension)) return EnvelopeType.Board;
		if (lower.EndsWith(".rules" + EnvelopeExtension)) return EnvelopeType.Rules;
		if (lower.EndsWith(".ai" + EnvelopeExtension)) return EnvelopeType.Ai;
		if (lower.EndsWith(".html" + EnvelopeExtension)) return EnvelopeType.Html;

		return null;
	}

	/// <summary>
	/// The per-type wrappers below fix the type argument and keep ComposeEnvelopePath's empty-id
	/// behaviour.
	/// </summary>
	public static string ComposeImageEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Image);
	public static string ComposeSymbolEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Symbol);
	public static string ComposeHtmlEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Html);
	/// <summary>
	/// Unlike the envelope itself, the source HTML lives under assets/{id}/ with a fixed leaf name,
	/// so every HTML envelope's original is called original.html inside its own folder.
	/// </summary>
	public static string ComposeHtmlOriginalAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"assets/{envelopeId}/original.html";
	}
	public static string ComposeCardTemplateEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.CardTemplate);
	public static string ComposeCardSizeEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.CardSize);
	public static string ComposeDeckComposerEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.DeckComposer);
	public static string ComposeDeckReleaseEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.DeckRelease);
	public static string ComposeGameProjectEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.GameProject);
	public static string ComposePlayfieldEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Playfield);
	public static string ComposeWidgetEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Widget);
	public static string ComposeDiceEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Dice);
	public static string ComposeTokenEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Token);
	public static string ComposePlaymatEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Playmat);
	public static string ComposeBoardEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Board);
	public static string ComposeRulesEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Rules);

	/// <summary>
	/// The rules files all sit flat under rules/, named by the id followed by a role suffix. The
	/// two .md variants below give Markdown names for the same two documents.
	/// </summary>
	public static string ComposeRulesGameRulesAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.game-rules.html";
	}

	public static string ComposeRulesDorrovanImplementationAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.dorrovan-implementation.html";
	}

	public static string ComposeRulesGameRulesAssetPathLegacyMd(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.game-rules.md";
	}

	public static string ComposeRulesDorrovanImplementationAssetPathLegacyMd(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.dorrovan-implementation.md";
	}

	public static string ComposeRulesProjectResourcesAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.project-resources.json";
	}

	public static string ComposeRulesRuleBookAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.rule-book.json";
	}

	public static string ComposeRulesHtmlPlayersAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.html-players.json";
	}

	public static string ComposeRulesPluginsAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"rules/{envelopeId}.plugins.json";
	}

	public static string ComposeAiEnvelopePath(string envelopeId) => ComposeEnvelopePath(envelopeId, EnvelopeType.Ai);

	/// <summary>
	/// The AI files follow the rules layout under ai/ and reuse several of the same role suffixes.
	/// </summary>
	public static string ComposeAiConversationsAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"ai/{envelopeId}.conversations.json";
	}

	public static string ComposeAiMcpActivityAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"ai/{envelopeId}.mcp-activity.json";
	}

	public static string ComposeAiScriptsAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"ai/{envelopeId}.scripts.json";
	}

	public static string ComposeAiDorrovanImplementationAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"ai/{envelopeId}.dorrovan-implementation.html";
	}

	public static string ComposeAiPluginsAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"ai/{envelopeId}.plugins.json";
	}

	public static string ComposeAiHtmlPlayersAssetPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"ai/{envelopeId}.html-players.json";
	}

	/// <summary>
	/// Accepts either a path or a bare id. It drops everything up to the last '/' and then
	/// everything from the first '.', so "envelopes/abc.image.file" gives "abc" and "abc" comes
	/// back unchanged.
	/// </summary>
	public static string ExtractEnvelopeId(string envelopePathOrId)
	{
		if (string.IsNullOrEmpty(envelopePathOrId))
			return string.Empty;

		var id = envelopePathOrId;

		var lastSlash = id.LastIndexOf('/');
		// A trailing slash leaves the string whole, because there is nothing after it to keep.
		if (lastSlash >= 0 && lastSlash + 1 < id.Length)
			id = id.Substring(lastSlash + 1);

		var firstDot = id.IndexOf('.');
		// The dot must be past index zero, so a name starting with '.' is returned whole instead
		// of as an empty id.
		if (firstDot > 0)
			id = id.Substring(0, firstDot);

		return id;
	}

	/// <summary>
	/// Stricter than IsEnvelopeFile: the path must also begin with the envelopes/ folder that
	/// ComposeEnvelopePath writes, in lower case.
	/// </summary>
	public static bool IsValidEnvelopePath(string envelopePath)
	{
		if (string.IsNullOrEmpty(envelopePath))
			return false;

		if (!envelopePath.StartsWith("envelopes/"))
			return false;

		var type = GetEnvelopeType(envelopePath);
		return type != null;
	}

	/// <summary>
	/// True for any recognised envelope suffix in any folder.
	/// </summary>
	public static bool IsEnvelopeFile(string path) => GetEnvelopeType(path) != null;

	/// <summary>
	/// True only when the path's type is one of the given types. With no types passed, the loop
	/// never runs and the result is false.
	/// </summary>
	public static bool IsEnvelopeFile(string path, params EnvelopeType[] types)
	{
		var type = GetEnvelopeType(path);
		if (type == null) return false;
		foreach (var t in types)
		{
			if (type == t) return true;
		}
		return false;
	}

	/// <summary>
	/// Gives the same suffix that ComposeEnvelopePath appends, such as ".image.file" for Image, and
	/// throws ArgumentException for an unmapped value.
	/// </summary>
	public static string GetEnvelopeExtension(EnvelopeType type)
	{
		return type switch
		{
			EnvelopeType.Image => ".image" + EnvelopeExtension,
			EnvelopeType.Symbol => ".symbol" + EnvelopeExtension,
			EnvelopeType.CardTemplate => ".cardtemplate" + EnvelopeExtension,
			EnvelopeType.CardSize => ".cardsize" + EnvelopeExtension,
			EnvelopeType.DeckComposer => ".deckcomposer" + EnvelopeExtension,
			EnvelopeType.DeckRelease => ".deckrelease" + EnvelopeExtension,
			EnvelopeType.GameProject => ".gameproject" + EnvelopeExtension,
			EnvelopeType.Playfield => ".playfield" + EnvelopeExtension,
			EnvelopeType.Widget => ".widget" + EnvelopeExtension,
			EnvelopeType.Dice => ".dice" + EnvelopeExtension,
			EnvelopeType.Token => ".token" + EnvelopeExtension,
			EnvelopeType.Playmat => ".playmat" + EnvelopeExtension,
			EnvelopeType.Board => ".board" + EnvelopeExtension,
			EnvelopeType.Rules => ".rules" + EnvelopeExtension,
			EnvelopeType.Ai => ".ai" + EnvelopeExtension,
			EnvelopeType.Html => ".html" + EnvelopeExtension,
			_ => throw new ArgumentException($"Unknown envelope type: {type}")
		};
	}

	/// <summary>
	/// Builds a fresh array on every call, in the same order as the switch above, so a caller
	/// changing it does not affect later calls.
	/// </summary>
	public static string[] GetAllEnvelopeExtensions()
	{
		return new[]
		{
			".image" + EnvelopeExtension,
			".symbol" + EnvelopeExtension,
			".cardtemplate" + EnvelopeExtension,
			".cardsize" + EnvelopeExtension,
			".deckcomposer" + EnvelopeExtension,
			".deckrelease" + EnvelopeExtension,
			".gameproject" + EnvelopeExtension,
			".playfield" + EnvelopeExtension,
			".widget" + EnvelopeExtension,
			".dice" + EnvelopeExtension,
			".token" + EnvelopeExtension,
			".playmat" + EnvelopeExtension,
			".board" + EnvelopeExtension,
			".rules" + EnvelopeExtension,
			".ai" + EnvelopeExtension,
			".html" + EnvelopeExtension
		};
	}

	// ------------------------------------------------------------------
	// AssetId helpers
	//
	//   AssetId   = "<CATALOG_UID>/<path>"
	// ------------------------------------------------------------------

	/// <summary>
	/// Splits an AssetId ("&lt;CATALOG_UID&gt;/&lt;path&gt;") into its two parts.
	/// Returns false when the input is not a well-formed AssetId.
	/// The catalog UID is NEVER defaulted when missing.
	/// </summary>
	public static bool ParseAssetId(string? assetId,
		[NotNullWhen(true)] out string? catalogUid,
		[NotNullWhen(true)] out string? assetPath)
	{
		// Both outs are cleared first, so they are null on every false return.
		catalogUid = null;
		assetPath = null;

		if (string.IsNullOrEmpty(assetId))
			return false;

		// Splits at the first slash, so "cat/a/b" gives catalog "cat" and path "a/b". No slash, a
		// slash at index 0 (no catalog) or a slash as the last character (no path) all fail.
		var slash = assetId.IndexOf('/');
		if (slash <= 0 || slash >= assetId.Length - 1)
			return false;

		catalogUid = assetId.Substring(0, slash);
		assetPath = assetId.Substring(slash + 1);

		return !string.IsNullOrEmpty(catalogUid) && !string.IsNullOrEmpty(assetPath);
	}

	/// <summary>
	/// Composes an AssetId from a catalog UID and an asset path.
	/// Inverse of <see cref="ParseAssetId"/>.
	/// </summary>
	public static string ComposeAssetId(string? catalogUid, string? assetPath)
	{
		// If either part is missing the result is empty instead of a half-formed id, and
		// ParseAssetId would reject that empty string.
		if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
			return string.Empty;
		return $"{catalogUid}/{assetPath}";
	}

	/// <summary>
	/// True when assetPath ends with one of the inspectable leaf
	/// extensions ('.file' envelopes and json/html/png/jpg/...).
	/// The comparison is case-insensitive; an empty path is never a leaf.
	/// </summary>
	public static bool IsInspectableLeafAsset(string? assetPath)
	{
		if (string.IsNullOrEmpty(assetPath))
			return false;
		foreach (var ext in s_inspectableLeafExtensions)
		{
			if (assetPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
				return true;
		}
		return false;
	}

	/// <summary>
	/// True when value plausibly points at an asset. Two shapes are
	/// considered "asset references":
	///   - A .file envelope.
	///   - A path with a slash and a known image extension
	///     (e.g. "assets/img.png").
	/// A plain content string (e.g. hex colour "#FF0000") is NOT
	/// an asset reference and the caller should fall back to
	/// using the value as content verbatim.
	/// </summary>
	public static bool LooksLikeAssetReference(string? value)
	{
		if (string.IsNullOrEmpty(value))
			return false;
		// Any recognised envelope suffix counts, even with no folder.
		if (IsEnvelopeFile(value))
			return true;
		// Image files count only with a folder, so "img.png" is treated as content while
		// "assets/img.png" is treated as a reference.
		if (value.IndexOf('/') < 0)
			return false;
		foreach (var ext in s_directImageExtensions)
		{
			if (value.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
				return true;
		}
		return false;
	}

    /// <summary>Image extensions that <see cref="LooksLikeAssetReference"/> accepts.</summary>
    private static readonly string[] s_directImageExtensions = new[]
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".svg", ".webp",
    };

	/// <summary>
	/// Inspectable leaf extensions that
	/// <see cref="IsInspectableLeafAsset"/> accepts.
	/// </summary>
	private static readonly string[] s_inspectableLeafExtensions = new[]
	{
		EnvelopeExtension,
		".json", ".png", ".jpg", ".jpeg", ".svg", ".webp", ".html", ".md", ".txt",
	};

	/// <summary>
	/// Definition files follow {folder}/{id}.{kind}-definition.json, each kind in its own folder.
	/// The Extract methods at the end rely on these exact prefixes and suffixes.
	/// </summary>
	public static string ComposeCardTemplateDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"cardtemplates/{envelopeId}.card-definition.json";
	}

	public static string ComposeCardSizeDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"card-sizes/{envelopeId}.card-size-definition.json";
	}

	public static string ComposeDeckDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"decks/{envelopeId}.deck-definition.json";
	}

	public static string ComposePlayfieldDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"playfields/{envelopeId}.playfield-definition.json";
	}

	/// <summary>
	/// The setup timeline shares the playfields/ folder with the playfield definition and differs
	/// only by suffix.
	/// </summary>
	public static string ComposeSetupTimelineSidecarPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"playfields/{envelopeId}.setup-timeline.json";
	}

	// ------------------------------------------------------------------
	// StudioPlay2D widget paths
	//
	// Play2DWidget files are addressed by widget UID and live under their
	// own prefix: `play2d-widgets/<widgetUid>.play2d-widget.json`.
	// ------------------------------------------------------------------
	public const string Play2dWidgetsFolderPrefix = "play2d-widgets/";

	public static string ComposePlay2dWidgetPath(string widgetUid)
	{
		if (string.IsNullOrEmpty(widgetUid))
			return string.Empty;
		return $"{Play2dWidgetsFolderPrefix}{widgetUid}.play2d-widget.json";
	}

	/// <summary>
	/// Both ends are compared ordinally and case-sensitively, and the uid between them is not
	/// checked, so a name with an empty uid still matches.
	/// </summary>
	public static bool IsPlay2dWidgetPath(string path)
	{
		return !string.IsNullOrEmpty(path)
			&& path.StartsWith(Play2dWidgetsFolderPrefix, StringComparison.Ordinal)
			&& path.EndsWith(".play2d-widget.json", StringComparison.Ordinal);
	}

	public static string ComposeWidgetDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"widgets/{envelopeId}.widget-definition.json";
	}

	public static string ComposeDiceDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"dice/{envelopeId}.dice-definition.json";
	}

	/// <summary>
	/// The face atlas is a PNG named by the bare id, with no role infix.
	/// </summary>
	public static string ComposeDiceFaceAtlasPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"dice-face-atlas/{envelopeId}.png";
	}

	public static string ComposeTokenDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"tokens/{envelopeId}.token-definition.json";
	}

	public static string ComposePlaymatDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"playmats/{envelopeId}.playmat-definition.json";
	}

	public static string ComposeBoardDefinitionPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"boards/{envelopeId}.board-definition.json";
	}

	/// <summary>
	/// Composes a card-image path under the {slug}_{cardGuid}.cards.png
	/// convention. When <paramref name="slug"/> is null or empty the path falls
	/// back to the bare {cardGuid}.cards.png form.
	/// </summary>
	public static string ComposeCardImagePath(string cardGuid, string? slug = null)
	{
		// An empty guid gives empty. The slug is inserted unchanged and is not sanitised here.
		if (string.IsNullOrEmpty(cardGuid))
			return string.Empty;
		if (string.IsNullOrEmpty(slug))
			return $"cards/{cardGuid}.cards.png";
		// For example, slug "Red-Deck_Color=2" and guid G give
		// "cards/Red-Deck_Color=2_G.cards.png".
		return $"cards/{slug}_{cardGuid}.cards.png";
	}

	/// <summary>
	/// True when <paramref name="cardImagePath"/> is a card image filename
	/// directly under "cards/" whose name, after the last '_' (or as a whole
	/// for the bare {guid}.cards.png form), parses as a GUID.
	/// </summary>
	public static bool IsCardImagePathCurrent(string? cardImagePath)
	{
		if (string.IsNullOrEmpty(cardImagePath))
			return false;
		// Both checks are on the literal prefix and suffix that ComposeCardImagePath writes.
		if (!cardImagePath.StartsWith("cards/") || !cardImagePath.EndsWith(".cards.png"))
			return false;
		var filename = cardImagePath.Substring("cards/".Length);
		// Files in subfolders under cards/ are rejected.
		if (filename.Contains('/'))
			return false;
		var nameWithoutExt = filename.Substring(0, filename.Length - ".cards.png".Length);
		// A file named just ".cards.png" fails here.
		if (string.IsNullOrEmpty(nameWithoutExt))
			return false;
		// Taking the last '_' works even when the slug itself contains underscores, because GUID
		// text has none.
		var underscoreIndex = nameWithoutExt.LastIndexOf('_');
		var guidPart = underscoreIndex >= 0 ? nameWithoutExt.Substring(underscoreIndex + 1) : nameWithoutExt;
		// Guid.TryParse accepts its standard formats, so both hyphenated and bare 32-digit GUIDs
		// pass.
		return Guid.TryParse(guidPart, out _);
	}

	/// <summary>
	/// Sanitizes a name used as a prefix in card-image filenames.
	/// Spaces collapse to dashes; anything outside [A-Za-z0-9-] is dropped
	/// entirely (no underscore fill-in).
	/// </summary>
	private static string SanitizeNameForSlug(string name)
	{
		if (string.IsNullOrEmpty(name))
			return "";
		var sb = new System.Text.StringBuilder(name.Length);
		for (var i = 0; i < name.Length; i++)
		{
			var c = name[i];
			// Only ASCII letters and digits are kept, so accented or other non-ASCII letters are
			// dropped like punctuation. Underscores are dropped too, which keeps '_' free to act
			// as the separator between slug parts.
			var isAlnum = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
			if (isAlnum)
			{
				sb.Append(c);
			}
			else if (c == ' ' || c == '-')
			{
				// Spaces become hyphens and hyphens are kept, which can leave runs that the loop
				// below collapses.
				sb.Append('-');
			}
		}
		var collapsed = sb.ToString();
		// One Replace pass turns "----" into "--", so the loop repeats until no pair remains. For
		// example, "Red  Deck!" becomes "Red--Deck" and then "Red-Deck".
		while (collapsed.Contains("--"))
			collapsed = collapsed.Replace("--", "-");
		// Trimming stops the result from starting or ending with a hyphen, so " Deck " becomes
		// "Deck".
		return collapsed.Trim('-');
	}

	/// <summary>
	/// Caps used by BuildCardSlug. The deck name itself is not truncated, so a deck name longer
	/// than 40 characters leaves no room for any attribute.
	/// </summary>
	private const int kMaxSlugLength = 40;
	private const int kMaxAttrNameLength = 8;
	private const int kMaxAttrValueLength = 8;

	/// <summary>
	/// Builds a slug from the deck name plus a list of attribute index pairs
	/// (e.g. AttributeName|AttributeValue paired with its SelectedIndex).
	///
	/// Format: "{DeckNameSanitized}_{AttrName}={AttrValueIndex}_{AttrName}={AttrValueIndex}..."
	///
	/// Every attribute NAME and attribute INDEX VALUE is capped at 8
	/// characters. Attribute entries stop being added at the first one
	/// that would push the total slug length over 40.
	/// </summary>
	public static string BuildCardSlug(string? deckName, IList<KeyValuePair<string, string>>? attributeIndexPairs)
	{
		// Example: deck "Red Deck" with ("Color|enum","2") and ("Background","12"). The deck gives
		// "Red-Deck" (8 characters). "Color=2" projects 8+1+7=16, then "Backgrou=12" projects
		// 16+1+11=28, so the slug is "Red-Deck_Color=2_Backgrou=12".
		var sb = new System.Text.StringBuilder();

		// A deck name that sanitises to empty adds nothing, so the first attribute then starts the
		// slug without a leading '_'.
		if (!string.IsNullOrEmpty(deckName))
		{
			var sanitizedDeck = SanitizeNameForSlug(deckName);
			if (!string.IsNullOrEmpty(sanitizedDeck))
				sb.Append(sanitizedDeck);
		}

		if (attributeIndexPairs != null)
		{
			for (var i = 0; i < attributeIndexPairs.Count; i++)
			{
				var (name, value) = attributeIndexPairs[i];
				if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
					continue;
				// The value must parse as an integer. A non-numeric value skips only that pair and
				// does not stop the loop.
				if (!int.TryParse(value, out _))
					continue;

				// Strip everything after the first '|' — the rest is
				// the schema's classification, not part of the human
				// display name.
				var pipeIdx = name.IndexOf('|');
				// The check is pipeIdx > 0, so a name starting with '|' is sanitised whole and the
				// '|' itself is then dropped.
				var attrName = SanitizeNameForSlug(pipeIdx > 0 ? name.Substring(0, pipeIdx) : name);
				if (string.IsNullOrEmpty(attrName))
					continue;
				if (attrName.Length > kMaxAttrNameLength)
					attrName = attrName.Substring(0, kMaxAttrNameLength);

				// The value is truncated as given, not sanitised, so "123456789" becomes
				// "12345678".
				if (value.Length > kMaxAttrValueLength)
					value = value.Substring(0, kMaxAttrValueLength);

				var attrEntry = attrName + "=" + value;

				// total = current + '_' separator + entry. Stop once
				// an entry would push the slug over the cap.
				var projectedLength = sb.Length + 1 + attrEntry.Length;
				// The separator is counted even when the builder is empty, so a lone entry may be
				// at most 39 characters. Because this breaks instead of continuing, later shorter
				// entries are dropped as well.
				if (projectedLength > kMaxSlugLength)
					break;

				if (sb.Length > 0)
					sb.Append('_');
				sb.Append(attrEntry);
			}
		}

		// The result can be empty when there is no usable deck name or attribute, and
		// ComposeCardImagePath then uses the bare-guid form.
		return sb.ToString();
	}

	/// <summary>
	/// Always names a .png file. The overload below picks the extension from the bytes.
	/// </summary>
	public static string ComposeThumbnailPath(string envelopeId)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		return $"thumbnails/{envelopeId}.thumbnail.png";
	}

	/// <summary>
	/// Composes a thumbnail path whose extension reflects the actual bytes:
	/// "webp" when the bytes look like WebP, otherwise "png".
	/// </summary>
	public static string ComposeThumbnailPath(string envelopeId, byte[]? thumbnailBytes)
	{
		if (string.IsNullOrEmpty(envelopeId))
			return string.Empty;
		// The WebP test is left to AtlasInfo.LooksLikeWebP, and anything it rejects is named .png.
		var ext = DORROVAN.Shared.Models.AtlasInfo.LooksLikeWebP(thumbnailBytes) ? "webp" : "png";
		return $"thumbnails/{envelopeId}.thumbnail.{ext}";
	}

	/// <summary>
	/// Both possible thumbnail paths an envelope might have stored,
	/// in canonical-first order (png, then webp).
	/// </summary>
	public static string[] ComposeThumbnailPathCandidates(string envelopeId)
	{
		// An empty id yields an empty array, so a caller looping over the candidates simply finds
		// none.
		if (string.IsNullOrEmpty(envelopeId))
			return Array.Empty<string>();
		return new[]
		{
			$"thumbnails/{envelopeId}.thumbnail.png",
			$"thumbnails/{envelopeId}.thumbnail.webp",
		};
	}

	/// <summary>
	/// Folder thumbnails have their own folder and a plain .png name, without the ".thumbnail"
	/// infix.
	/// </summary>
	public static string ComposeFolderThumbnailPath(string folderId)
	{
		if (string.IsNullOrEmpty(folderId))
			return string.Empty;
		return $"folder-thumbnails/{folderId}.png";
	}

	/// <summary>
	/// Returns the text between the prefix and the first ".card-definition.json", so
	/// "cardtemplates/abc.card-definition.json" gives "abc". A wrong folder, a wrong suffix or an
	/// empty id (div of 0) gives empty.
	/// </summary>
	public static string ExtractIdFromCardTemplateDefinitionPath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return string.Empty;

		if (!path.StartsWith("cardtemplates/") || !path.EndsWith(".card-definition.json"))
			return string.Empty;

		var withoutPrefix = path.Substring("cardtemplates/".Length);
		var div = withoutPrefix.IndexOf(".card-definition.json");

		if (div <= 0)
			return string.Empty;

		return withoutPrefix.Substring(0, div);
	}


	/// <summary>
	/// Same scheme as the card-template extractor, applied to decks/{id}.deck-definition.json.
	/// </summary>
	public static string ExtractIdFromDeckDefinitionPath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return string.Empty;

		if (!path.StartsWith("decks/") || !path.EndsWith(".deck-definition.json"))
			return string.Empty;

		var withoutPrefix = path.Substring("decks/".Length);
		var div = withoutPrefix.IndexOf(".deck-definition.json");

		if (div <= 0)
			return string.Empty;

		return withoutPrefix.Substring(0, div);
	}


	/// <summary>
	/// Accepts both thumbnail extensions. The id ends at the first ".thumbnail.", so
	/// "thumbnails/abc.thumbnail.webp" gives "abc".
	/// </summary>
	public static string ExtractIdFromThumbnailPath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return string.Empty;

		if (!path.StartsWith("thumbnails/") || (!path.EndsWith(".thumbnail.png") && !path.EndsWith(".thumbnail.webp")))
			return string.Empty;

		var withoutPrefix = path.Substring("thumbnails/".Length);
		var div = withoutPrefix.IndexOf(".thumbnail.");

		if (div <= 0)
			return string.Empty;

		return withoutPrefix.Substring(0, div);
	}
}
