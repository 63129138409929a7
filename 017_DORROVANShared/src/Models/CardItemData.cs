/*
 * Immutable carrier pairing a card's index and path with optional inline instance data, template
 * id, atlas info and position in its group; every property is get-only and fixed at construction.
 */
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Models;

public class CardItemData
{
	public int CardIndex { get; }
	public string CardPath { get; }
	public CardInstanceData? InlineData { get; }
	public string TemplateId { get; }
	public AtlasInfo? Atlas { get; }
	public int CardIndexInGroup { get; }

	/// <summary>
	/// Path-only form: InlineData, Atlas and TemplateId stay null and CardIndexInGroup stays 0.
	/// </summary>
	public CardItemData(int cardIndex, string cardPath)
	{
		CardIndex = cardIndex;
		CardPath = cardPath;
	}

	public CardItemData(
		int cardIndex,
		string cardPath,
		CardInstanceData? inlineData,
		string templateId,
		AtlasInfo? atlas = null,
		int cardIndexInGroup = 0)
	{
		CardIndex = cardIndex;
		CardPath = cardPath;
		InlineData = inlineData;
		TemplateId = templateId;
		Atlas = atlas;
		CardIndexInGroup = cardIndexInGroup;
	}
}
