using DORROVAN.Shared.Data.Storage;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.ViewModels;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Platform ops for the print preview page.
/// Implementations handle canvas rendering, PDF generation, and image resolution per platform.
/// </summary>
public interface IDeckPrintPreviewOps
{
    /// <summary>
    /// Null when the deck definition cannot be loaded; the preview must not assume a deck.
    /// </summary>
    Task<DeckDefinition?> LoadDeckDefinitionAsync(string projectUid, string deckAssetPath);

    /// <summary>
    /// Obsolete as a warning only; prefer DeckStore so saves stay serialized per key.
    /// </summary>
    [Obsolete(
        "Use IDeckPrintPreviewOps.DeckStore for write coordination. Direct " +
        "saves bypass the per-key SemaphoreSlim that closes the deck-def clobber race.",
        error: false)]
    Task SaveDeckDefinitionAsync(string projectUid, string deckAssetPath, DeckDefinition deck);

    /// <summary>
    /// AD-side per-uid write coordinator. Prefer this over <see cref="SaveDeckDefinitionAsync"/>.
    /// </summary>
    DeckDefinitionStore DeckStore { get; }

    /// <summary>
    /// Returns null when no image resolves; the preview shows nothing or a placeholder for that
    /// card.
    /// </summary>
    Task<string?> ResolveCardImageAsync(string projectUid, string catalogUid, string cardInstancePath);

    /// <summary>
    /// Export a single page as PDF to Downloads.
    /// </summary>
    /// <param name="settings">Margins, gutters, disclaimer, rendering tweaks per
    ///   v91 printing redesign.</param>
    Task ExportCurrentPagePdfAsync(PrintPageVM page, string deckName, PrintPreviewSettings settings, string disclaimerText = "", string colorMode = "RGB", string imageQuality = "Lossless");

    /// <summary>
    /// Export all pages as a single PDF to Downloads.
    /// </summary>
    Task ExportAllPagesPdfAsync(List<PrintPageVM> pages, string deckName, PrintPreviewSettings settings, string disclaimerText = "", string colorMode = "RGB", string imageQuality = "Lossless");

    /// <summary>
    /// Phase 1 of lazy per-card rendering (undo_round.md now-steps #2): async render
    /// API. Fires off a render job in the background; onCardRendered fires
    /// per-card as each renders, Ok=true or Ok=false with a FailureReason
    /// for placeholders. Returns immediately after queueing.
    ///
    /// Priority order: client emits cards in UI order (cover first, then
    /// sequential page order); client can call ReprioritizeRenderingAsync
    /// to swap a scrolled-to card earlier.
    ///
    /// Abort: any call to RenderCardThumbnailsAsync or
    /// ReprioritizeRenderingAsync cancels the previously-in-flight batch's
    /// remaining work. Already-resolved cards are not revoked.
    ///
    /// deckDef: Phase 1.5a3-1 parameter, kept for back-compat.
    /// </summary>
    Task RenderCardThumbnailsAsync(
        string projectUid,
        string catalogUid,
        IReadOnlyList<CardImageInfo> cards,
        float cardWidthMm,
        float cardHeightMm,
        float dpi,
        Action<int, bool, string?> onCardRendered,
        DeckDefinition? deckDef = null)
        => throw new NotSupportedException();

    /// <summary>
    /// Phase 1 of lazy per-card rendering: abort remaining card work from
    /// the last-queued batch. Already-resolved cards are not revoked.
    /// Safe to call when no batch is in flight (no-op).
    /// </summary>
    void CancelCardRendering() { }

    /// <summary>
    /// Re-prioritize an in-flight batch. Client calls when the user
    /// scrolled to a card that hasn't rendered yet; the server moves
    /// those cards to the front of the remaining queue.
    ///
    /// priorityCardUids: logicalPath set of cards to move to front,
    /// most-urgent first. Remaining cards stay in their existing order.
    ///
    /// Platforms without native re-prioritization support (VPlayer today)
    /// report false from CanReprioritizeRendering so the client falls back to
    /// cancel+restart via RenderCardThumbnailsAsync.
    /// </summary>
    bool CanReprioritizeRendering => false;

    /// <summary>
    /// Default does nothing and completes at once; it is only meaningful where
    /// CanReprioritizeRendering is true.
    /// </summary>
    Task ReprioritizeRenderingAsync(
        IReadOnlyList<string> priorityCardUids,
        Action<int, bool, string?> onCardRendered)
        => Task.CompletedTask;

    /// <summary>
    /// Per-card outcome from the most recent export. Populated by PDF
    /// export paths; null when no export has run this session. UI reads
    /// it post-export to show "N of M cards failed" with a per-card drill
    /// — see <see cref="PrintExportReport"/>.
    /// </summary>
    PrintExportReport? LastExportReport => null;
}
