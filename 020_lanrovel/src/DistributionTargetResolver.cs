using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;

/// <summary>
/// Pure resolution of a distribution move's destination container. The target is the
/// common site's App StockPile at (targetGroupIndex, deckSequenceIndex). When that exact
/// container is absent, a common-site FreePlacement pad is used instead, preferring a pad
/// whose GroupIndex is the freeform sentinel 100, then ordered by group, sequence and id.
/// When neither exists the result is null.
/// </summary>
internal static class DistributionTargetResolver
{
    /// <summary>The sentinel logical group idx for the freeform FreePlacement pad — preferred
    /// among live FreePlacement pads.</summary>
    public const int FreeformPadSentinelGroup = 100;

    public const string StockPileSubType = "StockPile";
    public const string FreePlacementSubType = "FreePlacement";

    /// <summary>
    /// Only containers whose address ComponentType is 1 are ever considered.
    /// </summary>
    private const int AppComponentType = 1;

    /// <summary>True when the snapshot holds at least one FreePlacement pad with a live id at
    /// the given common site.</summary>
    public static bool HasCommonFreePlacement(IReadOnlyList<ContainerDto> containers, int commonSiteIndex)
    {
        // The filter here must match the pad filter in Resolve: when this returns false, the pad
        // fallback can find nothing.
        for (int i = 0; i < containers.Count; i++)
        {
            ContainerDto c = containers[i];
            if (c.Address.ComponentType == AppComponentType
                && c.Address.SiteIndex == commonSiteIndex
                && c.ContainerSubType == FreePlacementSubType
                && !string.IsNullOrEmpty(c.ContainerId))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the destination container, or null when none exists.
    /// <paramref name="usedFreeformFallback"/> is set true only when the pad fallback fires.
    /// </summary>
    public static ContainerDto Resolve(IReadOnlyList<ContainerDto> containers, int commonSiteIndex,
        int targetGroupIndex, int deckSequenceIndex, out bool usedFreeformFallback)
    {
        usedFreeformFallback = false;
        // exact deck at (targetGroup, deckIndex) on the common site.
        ContainerDto stock = StockAt(containers, commonSiteIndex, targetGroupIndex, deckSequenceIndex);
        if (stock != null) return stock;
        // freeform FreePlacement pad fallback; prefer sentinel 100, else first, by group then id.
        var pad = containers
            .Where(c => c.Address.ComponentType == AppComponentType
                        && c.Address.SiteIndex == commonSiteIndex
                        && c.ContainerSubType == FreePlacementSubType
                        && !string.IsNullOrEmpty(c.ContainerId))
            .OrderByDescending(c => c.Address.GroupIndex == FreeformPadSentinelGroup ? 1 : 0)
            .ThenBy(c => c.Address.GroupIndex)
            .ThenBy(c => c.Address.SequenceIndex)
            .ThenBy(c => c.ContainerId, StringComparer.Ordinal)
            .FirstOrDefault();
        // The flag is set only when a pad is actually returned. A null result leaves it false, and
        // callers must check for null instead.
        if (pad != null) usedFreeformFallback = true;
        return pad;
    }

    /// <summary>
    /// Deck-aware resolution: the exact stock at <paramref name="deckIndex"/> when it exists,
    /// otherwise <see cref="Resolve"/> with <paramref name="deckSequenceIndex"/>.
    /// </summary>
    public static ContainerDto ResolveForDeck(IReadOnlyList<ContainerDto> containers, int commonSiteIndex,
        int targetGroupIndex, int deckIndex, int deckSequenceIndex, out bool usedFreeformFallback)
    {
        // deckIndex is tried first. On a miss, Resolve tries deckSequenceIndex and then the pads,
        // so up to two stock addresses are probed.
        ContainerDto exact = StockAt(containers, commonSiteIndex, targetGroupIndex, deckIndex);
        if (exact != null) { usedFreeformFallback = false; return exact; }
        return Resolve(containers, commonSiteIndex, targetGroupIndex, deckSequenceIndex,
            out usedFreeformFallback);
    }

    /// <summary>
    /// The App StockPile at the common site for (GroupIndex, SequenceIndex), or null when
    /// none exists or it has no container id yet.
    /// </summary>
    private static ContainerDto StockAt(IReadOnlyList<ContainerDto> containers,
        int commonSiteIndex, int targetGroupIndex, int sequenceIndex)
    {
        ContainerDto c = containers.FirstOrDefault((ContainerDto x) =>
            x.Address.ComponentType == AppComponentType
            && x.Address.SiteIndex == commonSiteIndex
            && x.Address.GroupIndex == targetGroupIndex
            && x.Address.SequenceIndex == sequenceIndex
            && x.ContainerSubType == StockPileSubType);
        // A stock with a null or empty id counts as missing. The search does not go on to a second
        // match at the same address, so the fallback may be used even when a duplicate with an id
        // exists.
        return c != null && !string.IsNullOrEmpty(c.ContainerId) ? c : null;
    }
}
