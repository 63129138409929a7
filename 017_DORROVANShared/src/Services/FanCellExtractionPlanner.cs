using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Groups fan atlas slices by source image so Editor can decode each atlas once.
/// </summary>
public static class FanCellExtractionPlanner
{
    /// <summary>
    /// Up to <paramref name="maxCards"/> cards; indices follow the original order.
    /// Cards with the same atlas byte array and a non-null slice map to one group.
    /// </summary>
    public static List<FanAtlasExtractionGroup> PlanExtractionGroups(
        IReadOnlyList<FanCardInput> cards,
        int maxCards = 5)
    {
        var groups = new List<FanAtlasExtractionGroup>();
        // A null list yields an empty plan rather than throwing.
        if (cards == null) return groups;

        // Cards past maxCards are ignored even if they share an atlas with an included card.
        int n = Math.Min(cards.Count, maxCards);
        for (int i = 0; i < n; i++)
        {
            var card = cards[i];
            // Cards without image bytes or without a slice are skipped, but their indices stay
            // unused so remaining indices still match the input order.
            if (card?.ImageBytes == null || card.ImageBytes.Length == 0 || card.Slice == null) continue;

            FanAtlasExtractionGroup? target = null;
            // Linear scan is fine for the small card cap; groups keep first-seen order.
            for (int g = 0; g < groups.Count; g++)
            {
                if (ReferenceEquals(groups[g].ImageBytes, card.ImageBytes))
                {
                    target = groups[g];
                    break;
                }
            }

            if (target == null)
            {
                target = new FanAtlasExtractionGroup { ImageBytes = card.ImageBytes };
                groups.Add(target);
            }

            target.CardIndexes.Add(i);
            target.Slices.Add(card.Slice);
        }

        return groups;
    }
}
