using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Services;

/// <summary>Resolved atlas thumbnail source for a print preview or export (one card face).</summary>
public readonly struct PrintPreviewAtlasFace
{
    /// <summary>
    /// Plain value holder; cellIndex is row-major within the atlas grid and cardPath is the inline
    /// card path used as the lookup key.
    /// </summary>
    public PrintPreviewAtlasFace(int cardIndex, bool isBack, AtlasInfo atlas, int cellIndex, string cardPath)
    {
        CardIndex = cardIndex;
        IsBack = isBack;
        Atlas = atlas;
        CellIndex = cellIndex;
        CardPath = cardPath;
    }

    public int CardIndex { get; }

    public bool IsBack { get; }

    public AtlasInfo Atlas { get; }

    public int CellIndex { get; }

    public string CardPath { get; }
}

/// <summary>
/// Plans slicing print faces straight off cached thumbnail atlases, bypassing the shared
/// image console. Export and preview share this so thumbnail-only work never consumes a
/// card-size render-budget slot — the cap still guards genuine decode work.
/// </summary>
public static class PrintPreviewAtlasReuse
{
    /// <summary>Inline card path — the guid keys both paths, so the group is recoverable from it.</summary>
    public static string InlineCardPath(string cardGuid) => $"cards/{cardGuid}.cardInstance.json";

    /// <summary>Inline cards of one deck keyed by their card path, matched against CardImageInfo.Uid.</summary>
    public static Dictionary<string, (DeckGenerationGroup Group, CardInstanceData Instance)> IndexInlineCardsByPath(
        DeckDefinition? deck)
    {
        // Ordinal keys because CardImageInfo.Uid is matched byte for byte against the built path.
        var byPath = new Dictionary<string, (DeckGenerationGroup Group, CardInstanceData Instance)>(StringComparer.Ordinal);
        if (deck?.GenerationGroups == null)
        {
            return byPath;
        }

        foreach (var group in deck.GenerationGroups)
        {
            // Groups without inline cards have no CardInstances to map, so they contribute
            // nothing.
            if (group == null || !group.HasInlineCards)
            {
                continue;
            }

            foreach (var instance in group.CardInstances)
            {
                if (instance != null && !string.IsNullOrEmpty(instance.CardGuid))
                {
                    // A duplicate guid across groups overwrites, so the last group in deck order
                    // wins.
                    byPath[InlineCardPath(instance.CardGuid)] = (group, instance);
                }
            }
        }

        return byPath;
    }

    /// <summary>
    /// Faces coverable from generation-group atlases, using <see cref="IndexInlineCardsByPath"/>.
    /// Anything not returned still queues through the console.
    /// </summary>
    public static List<PrintPreviewAtlasFace> PlanReusableFaces(
        IReadOnlyList<CardImageInfo> cards,
        DeckDefinition? deck,
        float cardWidthMm,
        float cardHeightMm,
        float dpi)
    {
        return PlanReusableFaces(cards, IndexInlineCardsByPath(deck), cardWidthMm, cardHeightMm, dpi);
    }

    /// <summary>
    /// Faces coverable from generation-group atlases. Anything not returned still queues
    /// through the console.
    /// </summary>
    public static List<PrintPreviewAtlasFace> PlanReusableFaces(
        IReadOnlyList<CardImageInfo> cards,
        IReadOnlyDictionary<string, (DeckGenerationGroup Group, CardInstanceData Instance)> inlineByPath,
        float cardWidthMm,
        float cardHeightMm,
        float dpi)
    {
        var result = new List<PrintPreviewAtlasFace>();

        // Empty or missing inputs yield an empty plan, meaning every face falls back to the
        // console.
        if (cards == null || cards.Count == 0 || inlineByPath == null || inlineByPath.Count == 0)
        {
            return result;
        }

        // Non-positive sizes or DPI cannot be checked against atlas cells, so nothing is reused
        // rather than guessing.
        if (dpi <= 0f || cardWidthMm <= 0f || cardHeightMm <= 0f)
        {
            return result;
        }

        for (var i = 0; i < cards.Count; i++)
        {
            var uid = cards[i]?.Uid;
            // Cards not found by path are left for the console; the index i still advances so
            // CardIndex matches the caller's list position.
            if (string.IsNullOrEmpty(uid) || !inlineByPath.TryGetValue(uid!, out var inline))
            {
                continue;
            }

            // Front and back are tried independently, so a card may return zero, one or two faces.
            TryAdd(result, i, false, uid!, inline.Group.ThumbnailAtlas, inline.Instance.FrontRenderHash,
                cardWidthMm, cardHeightMm, dpi);
            TryAdd(result, i, true, uid!, inline.Group.BackAtlas, inline.Instance.BackRenderHash,
                cardWidthMm, cardHeightMm, dpi);
        }

        return result;
    }

    /// <summary>Adds a face when the atlas meets the requested DPI and the render hash resolves to a cell.</summary>
    private static void TryAdd(
        List<PrintPreviewAtlasFace> result,
        int cardIndex,
        bool isBack,
        string cardPath,
        AtlasInfo? atlas,
        string? renderHash,
        float cardWidthMm,
        float cardHeightMm,
        float dpi)
    {
        // Per-face, not slot-wide: a card back might be a committed atlas while the front
        // has no commit at all. An atlas whose cells are too small for the requested DPI
        // is rejected by CellsMeetDpi.
        if (atlas == null || !atlas.CellsMeetDpi(dpi, cardWidthMm, cardHeightMm))
        {
            return;
        }

        // Both the slice check and the HashToCell lookup must pass; a null cell entry is treated
        // as no match.
        if (!atlas.CanSliceCard(renderHash) || !atlas.HashToCell.TryGetValue(renderHash!, out var cell) || cell == null)
        {
            return;
        }

        // Row-major index: with 4 columns, row 2 col 1 gives 2*4+1 = 9.
        var cellIndex = cell.Row * atlas.Columns + cell.Col;
        result.Add(new PrintPreviewAtlasFace(cardIndex, isBack, atlas, cellIndex, cardPath));
    }
}
