namespace DORROVAN.Shared.Data;

/// <summary>
/// Client rules for project cover assets — one square image per project.
/// </summary>
public static class ProjectCoverRules
{
    /// <summary>
    /// The one asset name every project cover uses.
    /// </summary>
    public const string AssetPath = "thumbnail.png";

    /// <summary>
    /// The longest square edge sent to the server.
    /// </summary>
    public const int MaxPx = 256;

    /// <summary>
    /// Covers below this are reported as small.
    /// </summary>
    public const int MinRecommendedPx = 128;

    /// <summary>
    /// May the bytes need squaring at all? Non-square, oversized, or of unknown size.
    /// </summary>
    public static bool NeedsSquaring(int width, int height) =>
        width <= 0 || height <= 0 || width != height || width > MaxPx;

    /// <summary>
    /// A cover is "small" when either axis is below 128.
    /// </summary>
    public static bool IsSmall(int width, int height) =>
        width < MinRecommendedPx || height < MinRecommendedPx;

    /// <summary>
    /// Magic-byte check before a cover is groomed: PNG, JPEG or WebP.
    /// </summary>
    public static bool IsSupportedImage(byte[] data)
    {
        // Twelve bytes is the shortest header the WebP test reads, as it checks bytes 8 to 11;
        // shorter data is refused before any index is read.
        if (data == null || data.Length < 12) return false;
        bool isPng = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
        bool isJpeg = data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
        bool isWebp = data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46
            && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50;
        return isPng || isJpeg || isWebp;
    }

    /// <summary>
    /// The grooming decision as data: which store a cover lands in — AsIs (no squaring needed or no canvas available), Rerendered (groomed bytes stored), or Unreadable (the canvas produced nothing).
    /// </summary>
    public static ProjectCoverStore DecideStore(bool needsSquaring, bool canvasAvailable, bool? canvasProduced)
    {
        // Without a canvas an image that needs squaring is still stored unchanged rather than
        // refused.
        if (!needsSquaring) return ProjectCoverStore.AsIs;
        if (!canvasAvailable) return ProjectCoverStore.AsIs;
        // A null result counts as nothing produced, so only an explicit true gives Rerendered.
        if (canvasProduced != true) return ProjectCoverStore.Unreadable;
        return ProjectCoverStore.Rerendered;
    }
}
