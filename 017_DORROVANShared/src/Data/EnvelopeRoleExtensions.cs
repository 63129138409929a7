/*
 * Converts EnvelopeRole values to and from the camelCase strings stored for them. ToRoleString
 * writes the name and maps any unlisted value to "original". ParseRoleString reads a string back
 * without regard to case and falls back to Original for null, empty or unknown text. MatchesRole
 * compares a role against a string by way of ToRoleString.
 */
namespace DORROVAN.Shared.Data;

using System;

public static class EnvelopeRoleExtensions
{
	/// <summary>
	/// Unlisted enum values are written as "original", so once written they cannot be told apart
	/// from Original.
	/// </summary>
	public static string ToRoleString(this EnvelopeRole role) => role switch
	{
		EnvelopeRole.Original => "original",
		EnvelopeRole.Thumbnail => "thumbnail",
		EnvelopeRole.TemplateDefinition => "templateDefinition",
		EnvelopeRole.CardSizeDefinition => "cardSizeDefinition",
		EnvelopeRole.DeckDefinition => "deckDefinition",
		EnvelopeRole.DeckReleaseDefinition => "deckReleaseDefinition",
		EnvelopeRole.PlayfieldDefinition => "playfieldDefinition",
		EnvelopeRole.Image => "image",
		EnvelopeRole.Symbol => "symbol",
		EnvelopeRole.CardTemplate => "cardTemplate",
		EnvelopeRole.CardImage => "cardImage",
		EnvelopeRole.CardInstance => "cardInstance",
		EnvelopeRole.WidgetDefinition => "widgetDefinition",
		EnvelopeRole.DiceDefinition => "diceDefinition",
		EnvelopeRole.DiceFaceAtlas => "diceFaceAtlas",
		EnvelopeRole.TokenDefinition => "tokenDefinition",
		EnvelopeRole.PlaymatDefinition => "playmatDefinition",
		EnvelopeRole.BoardDefinition => "boardDefinition",
		EnvelopeRole.GameRules => "gameRules",
		EnvelopeRole.DorrovanImplementation => "dorrovanImplementation",
		EnvelopeRole.ProjectResources => "projectResources",
		EnvelopeRole.HtmlPlayers => "htmlPlayers",
		EnvelopeRole.Plugins => "plugins",
		EnvelopeRole.Conversations => "conversations",
		EnvelopeRole.McpActivity => "mcpActivity",
		EnvelopeRole.Scripts => "scripts",
		EnvelopeRole.RuleBook => "ruleBook",
		_ => "original"
	};

	/// <summary>
	/// Never throws: null, empty or unrecognised text quietly becomes Original, so a misspelt role
	/// cannot be told apart from an explicit "original".
	/// </summary>
	public static EnvelopeRole ParseRoleString(string? roleString)
	{
		if (string.IsNullOrEmpty(roleString))
			return EnvelopeRole.Original;

		// Lowercasing before the match makes "DeckDefinition", "deckdefinition" and
		// "DECKDEFINITION" equivalent.
		return roleString.ToLowerInvariant() switch
		{
			"original" => EnvelopeRole.Original,
			"thumbnail" => EnvelopeRole.Thumbnail,
			"templatedefinition" => EnvelopeRole.TemplateDefinition,
			"cardsizedefinition" => EnvelopeRole.CardSizeDefinition,
			"deckdefinition" => EnvelopeRole.DeckDefinition,
			"deckreleasedefinition" => EnvelopeRole.DeckReleaseDefinition,
			"playfielddefinition" => EnvelopeRole.PlayfieldDefinition,
			"image" => EnvelopeRole.Image,
			"symbol" => EnvelopeRole.Symbol,
			"cardtemplate" => EnvelopeRole.CardTemplate,
			"cardimage" => EnvelopeRole.CardImage,
			"cardinstance" => EnvelopeRole.CardInstance,
			"widgetdefinition" => EnvelopeRole.WidgetDefinition,
			"dicedefinition" => EnvelopeRole.DiceDefinition,
			"dicefaceatlas" => EnvelopeRole.DiceFaceAtlas,
			"tokendefinition" => EnvelopeRole.TokenDefinition,
			"playmatdefinition" => EnvelopeRole.PlaymatDefinition,
			"boarddefinition" => EnvelopeRole.BoardDefinition,
			"gamerules" => EnvelopeRole.GameRules,
			"bglimplementation" => EnvelopeRole.DorrovanImplementation,
			"projectresources" => EnvelopeRole.ProjectResources,
			"htmlplayers" => EnvelopeRole.HtmlPlayers,
			"plugins" => EnvelopeRole.Plugins,
			"conversations" => EnvelopeRole.Conversations,
			"mcpactivity" => EnvelopeRole.McpActivity,
			"scripts" => EnvelopeRole.Scripts,
			"rulebook" => EnvelopeRole.RuleBook,
			_ => EnvelopeRole.Original
		};
	}

	/// <summary>
	/// Goes through ToRoleString and ignores case, so "TemplateDefinition" matches
	/// TemplateDefinition, and any unlisted role matches "original".
	/// </summary>
	public static bool MatchesRole(this EnvelopeRole role, string roleString) =>
		string.Equals(role.ToRoleString(), roleString, StringComparison.OrdinalIgnoreCase);
}
