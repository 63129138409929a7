/*
 * Maps CardSizeType values to display names and localization keys, formats localized size text,
 * and classifies a width and height as a standard size or Custom. Classification compares against
 * the CardSizeData built for each standard type.
 */
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Localization;
using System;

namespace DORROVAN.Shared.Models;

public static class CardSizeUtilities
{
	public static string GetDisplayName(CardSizeType sizeType)
	{
		return sizeType switch
		{
			CardSizeType.Poker => "Poker",
			CardSizeType.Bridge => "Bridge",
			CardSizeType.Tarot => "Tarot",
			CardSizeType.Square70x70 => "Square 70×70",
			CardSizeType.MiniEU => "Mini EU",
			CardSizeType.MiniUS => "Mini US",
			CardSizeType.Custom => "Custom",
			_ => "Unknown"
		};
	}

	/// <summary>
	/// Custom and any unlisted value share the custom key; unlike GetDisplayName there is no
	/// separate Unknown case.
	/// </summary>
	public static string GetInfoKey(CardSizeType type)
	{
		return type switch
		{
			CardSizeType.Poker => "card_size_info_poker",
			CardSizeType.Bridge => "card_size_info_bridge",
			CardSizeType.Tarot => "card_size_info_tarot",
			CardSizeType.Square70x70 => "card_size_info_square",
			CardSizeType.MiniEU => "card_size_info_mini_eu",
			CardSizeType.MiniUS => "card_size_info_mini_us",
			_ => "card_size_info_custom"
		};
	}

	public static string GetUsedInKey(CardSizeType type)
	{
		return type switch
		{
			CardSizeType.Poker => "card_size_used_in_poker",
			CardSizeType.Bridge => "card_size_used_in_bridge",
			CardSizeType.Tarot => "card_size_used_in_tarot",
			CardSizeType.Square70x70 => "card_size_used_in_square",
			CardSizeType.MiniEU => "card_size_used_in_mini_eu",
			CardSizeType.MiniUS => "card_size_used_in_mini_us",
			_ => "card_size_used_in_custom"
		};
	}

	/// <summary>
	/// The localized template gets width and height as its {0} and {1} arguments, each with at most
	/// one decimal, e.g. 63 becomes "63" and 63.5 stays "63.5".
	/// </summary>
	public static string GetInfoText(CardSizeType type, float width, float height)
	{
		var template = Localizer.Get(GetInfoKey(type));
		return string.Format(template, width.ToString("0.#"), height.ToString("0.#"));
	}

	/// <summary>
	/// Order matters: GetCardSizeTypeFromDimensions returns the first match in this order, and
	/// Custom is absent so it is reached only as the fallback.
	/// </summary>
	public static CardSizeType[] GetStandardCardSizeTypes()
	{
		return [CardSizeType.Poker, CardSizeType.Bridge, CardSizeType.Tarot, CardSizeType.Square70x70,
				CardSizeType.MiniEU, CardSizeType.MiniUS];
	}

	public static CardSizeType GetCardSizeTypeFromDimensions(float width, float height, float tolerance = 0.1f)
	{
		// Sorting both sides into (short, long) ignores orientation, so 88×63 matches the same
		// entry as 63×88.
		float sortedWidth = Math.Min(width, height);
		float sortedHeight = Math.Max(width, height);

		foreach (CardSizeType standardType in GetStandardCardSizeTypes())
		{
			CardSizeData standardData = CardSizeData.CreateFromType(standardType);
			float standardSortedWidth = Math.Min(standardData.Width, standardData.Height);
			float standardSortedHeight = Math.Max(standardData.Width, standardData.Height);

			// Strict less-than on each axis: with the default 0.1 tolerance a difference of 0.05
			// matches, while a difference of exactly 0.1 does not.
			if (Math.Abs(sortedWidth - standardSortedWidth) < tolerance &&
				Math.Abs(sortedHeight - standardSortedHeight) < tolerance)
			{
				return standardType;
			}
		}

		return CardSizeType.Custom;
	}
}
