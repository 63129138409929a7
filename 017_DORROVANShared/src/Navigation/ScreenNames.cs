/*
 * Holds the canonical screen name strings, maps the deprecated Workshop name to GamesLibrary, and
 * tells which screens sit outside project context.
 */
namespace DORROVAN.Shared.Navigation;

public static class ScreenNames
{
	public const string Login = "Login";
	public const string GamesLibrary = "GamesLibrary";
	public const string GameComponents = "GameComponents";
	public const string DeckComposer = "DeckComposer";
	public const string Tagging = "Tagging";
	public const string Semantic = "Semantic";
	public const string Profile = "Profile";
	public const string DeckPrintPreview = "DeckPrintPreview";
	public const string Account = "Account";
	public const string CardEditorCards = "CardEditor-Cards";
	public const string DiceEditor = "DiceEditor";
	public const string TokenEditor = "TokenEditor";
	public const string PlaymatEditor = "PlaymatEditor";
	public const string BoardEditor = "BoardEditor";
	public const string RulesEditor = "RulesEditor";
	public const string Play2D = "Play2D";
	public const string WorkshopDeprecated = "Workshop";

	/// <summary>
	/// Login, Games Library (workshop entry), and Account live outside project context.
	/// </summary>
	public static bool IsOutsideAnyProject(string screenName)
	{
		// Null becomes an empty string before resolving, so a null name returns false; Workshop
		// resolves to GamesLibrary and so counts as outside.
		var n = Resolve(screenName ?? "");

		return n == Login
			|| n == GamesLibrary
			|| n == Account;
	}

	// Maps deprecated names to their canonical equivalents
	public static string Resolve(string screenName)
	{
		// Null and empty names pass through unchanged; the navigation controller rejects them only
		// after resolving.
		if (string.IsNullOrEmpty(screenName))
			return screenName;

		if (screenName == WorkshopDeprecated)
			return GamesLibrary;

		return screenName;
	}
}
