namespace DORROVAN.Shared.Services;

/// <summary>Which side a render batch serves, derived from its element sideIndex.</summary>
public enum ThumbnailBatchKind
{
    /// <summary>sideIndex 1 — the card face.</summary>
    Front,

    /// <summary>sideIndex 2 — the card back.</summary>
    Back,

    /// <summary>No side index (sync middleware entity batches) or no kind-specific owner.</summary>
    Other,
}

/// <summary>
/// Pure decision logic for the thumbnail batch cancellation
/// group, kept free of console wiring so it can be unit tested directly.
/// </summary>
public static class ThumbnailBatchCancellation
{
    /// <summary>Classifies a batch by its element sideIndex.</summary>
    public static ThumbnailBatchKind KindFromSideIndex(int? sideIndex) => sideIndex switch
    {
        1 => ThumbnailBatchKind.Front,
        2 => ThumbnailBatchKind.Back,
        _ => ThumbnailBatchKind.Other,
    };

    /// <summary>
    /// A new batch supersedes an in-flight batch only when that batch is the same kind.
    /// This keeps a <see cref="ThumbnailBatchKind.Front"/> save from interrupting a running
    /// back render, and a helper's small <see cref="ThumbnailBatchKind.Other"/> sync-save
    /// batch from abandoning an established front or back session.
    /// </summary>
    public static bool ShouldSupersede(ThumbnailBatchKind incoming, ThumbnailBatchKind existing) =>
        incoming == existing;

    /// <summary>
    /// Whether an explicit save may discard an existing batch's owner state. A front save
    /// supersedes a running front render; everything else merely defers to it.
    /// </summary>
    public static bool SaveSignalSupersedes(ThumbnailBatchKind existing) =>
        existing == ThumbnailBatchKind.Front;
}
