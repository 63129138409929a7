namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Builder class for standardized french playing card decks,
/// so that card definitions are consistent across all games.
/// </summary>
public static class StandardDeckHelper
{
	/// <summary>Texture file name for the card back face (shared by all cards in the deck).</summary>
	public const string CardBackTexture = "card back red.png";

	/// <summary>Base URL folder for standard card PNG textures.</summary>
	public const string CardAssetsPath = "assets/cards/";

	/// <summary>
	/// Built once when the class is first used and shared by every caller, so callers must not cast
	/// these lists back to List and change them.
	/// </summary>
	private static readonly IReadOnlyList<StandardCardDefinition> s_52Cards = Build52();

	private static readonly IReadOnlyList<StandardCardDefinition> s_54Cards = Build54();

	private static readonly IReadOnlyList<StandardCardDefinition> s_32Cards = Build32();

	/// <summary>Returns the canonical 52-card standard deck (no jokers) as card definitions.</summary>
	public static IReadOnlyList<StandardCardDefinition> Get52CardDeck() => s_52Cards;

	/// <summary>Returns the canonical 54-card standard deck as card definitions.</summary>
	public static IReadOnlyList<StandardCardDefinition> Get54CardDeck() => s_54Cards;

	/// <summary>Returns the 32-card deck (7–A in each suit) as card definitions.</summary>
	public static IReadOnlyList<StandardCardDefinition> Get32CardDeck() => s_32Cards;

	/// <summary>
	/// Creates a custom deck of N cards.
	/// The caller supplies display names; suit/rank are synthesised.
	/// </summary>
	public static IReadOnlyList<StandardCardDefinition> GetCustomDeck(int cardCount, IReadOnlyList<string>? cardNames = null)
	{
		// A negative cardCount throws here; zero gives an empty deck.
		var list = new List<StandardCardDefinition>(cardCount);
		for (int i = 0; i < cardCount; i++)
		{
			// Names beyond the end of cardNames, or a null list, fall back to a 1-based default,
			// so card 3 becomes "Card 3".
			string displayName = cardNames != null && i < cardNames.Count ? cardNames[i] : $"Card {i + 1}";
			list.Add(new StandardCardDefinition
			{
				CardName    = $"Card{i + 1}",
				DisplayName = displayName,
				SuitName    = "Custom",
				Suit        = 0,
				Rank        = i + 1
			});
		}
		return list;
	}

	/// <summary>Texture URL for a standard playing card face.</summary>
	public static string GetFaceTextureUrl(string suitName, int rank)
		=> CardAssetsPath + suitName + rank.ToString() + ".png";

	/// <summary>Texture URL for the shared card back face.</summary>
	public static string GetBackTextureUrl() => CardAssetsPath + CardBackTexture;

	// ── builders ────────────────────────────────────────────────────────────

	private static List<StandardCardDefinition> Build52()
	{
		var cards = new List<StandardCardDefinition>(52);
		// Suit order decides deck order: all 13 Spades come first, then Hearts, Clubs and
		// Diamonds.
		foreach (var (suit, suitCode) in Suits())          // 0=Spades 1=Hearts 2=Clubs 3=Diamonds
			for (int rank = 1; rank <= 13; rank++)
				cards.Add(new StandardCardDefinition(
					cardName:    RankShort(rank) + SuitShort(suit),
					displayName: RankDisplayName(rank) + " of " + suit,
					suitName:    suit,
					suit:        suitCode,
					rank:        rank));
		return cards;
	}

	/// <summary>
	/// Jokers take suit code 4 and rank 0 with an empty CardName, so any code keyed on CardName
	/// cannot tell the two jokers apart.
	/// </summary>
	private static List<StandardCardDefinition> Build54()
	{
		// Builds a fresh 52-card list rather than reusing s_52Cards, so adding jokers never
		// changes the 52-card deck.
		var cards = new List<StandardCardDefinition>(Build52());
		cards.Add(new StandardCardDefinition("", "Joker (Red)",   "Joker", 4, 0));
		cards.Add(new StandardCardDefinition("", "Joker (Black)", "Joker", 4, 0));
		return cards;
	}

	/// <summary>
	/// Ranks run 7 to King and then Ace, so the Ace ends each suit; CardName is left empty in this
	/// deck.
	/// </summary>
	private static List<StandardCardDefinition> Build32()
	{
		var cards = new List<StandardCardDefinition>(32);
		foreach (var (suit, suitCode) in Suits())
			foreach (int rank in new[] { 7, 8, 9, 10, 11, 12, 13, 1 })
				cards.Add(new StandardCardDefinition(
					"", RankDisplayName(rank) + " of " + suit, suit, suitCode, rank));
		return cards;
	}

	private static IEnumerable<(string name, int code)> Suits()
	{
		yield return ("Spades",   0);
		yield return ("Hearts",   1);
		yield return ("Clubs",    2);
		yield return ("Diamonds", 3);
	}

	private static string RankShort(int rank) => rank switch
	{
		1 => "A",  11 => "J",  12 => "Q",  13 => "K",
		_ => rank.ToString()
	};

	/// <summary>
	/// Suits not listed fall back to their first letter and throw on an empty name.
	/// </summary>
	private static string SuitShort(string suitName) => suitName switch
	{
		"Spades"   => "S",
		"Hearts"   => "H",
		"Clubs"    => "C",
		"Diamonds" => "D",
		_          => suitName[..1]
	};

	private static string RankDisplayName(int rank) => rank switch
	{
		1  => "Ace",
		11 => "Jack",
		12 => "Queen",
		13 => "King",
		0  => "Joker",
		_  => rank.ToString()
	};
}
