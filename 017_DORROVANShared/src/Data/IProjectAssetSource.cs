namespace DORROVAN.Shared.Data;

/// <summary>
/// One behavioral system's view of an opened project's consolidated files, the
/// engine half of the file-per-purpose contract (D200). The project delivery hands
/// each system a Func that resolves its files out of the opened DORROVAN envelope; the
/// system reads in-memory instead of touching disk.
/// </summary>
/// <remarks>
/// ReadLastKnownGood is optional: implementations without a disk cache leave it null,
/// and ReadAllAssetsAsync returns null as the final fallback, so every file role
/// still degrades cleanly (designer sees the default, BOOT FAILED names the file).
/// </remarks>
public interface IProjectAssetSource
{
    /// <summary>
    /// Every project-relative path the envelope carries, in envelope order.
    /// Paths use the exact relative-path strings the envelope stores for this file.
    /// </summary>
    IReadOnlyList<string> AssetPaths { get; }

    /// <summary>
    /// Reads one carried file as decoded text. Returns null when the project does
    /// not carry the path (already logged and warn-deduped by the delivery Func).
    /// </summary>
    Task<string?> ReadTextAsync(string assetPath);

    /// <summary>
    /// The declared display name for the carried file (the BGN of its {This}:{Asset}
    /// path when present), or the path's trailing segment when the file declares none.
    /// </summary>
    Task<string> DisplayNameAsync(string assetPath);

    /// <summary>
    /// Optional last-known-good disk-cache read: the most recent bytes for a file
    /// OTHER than this project's, used when the project does not carry the file
    /// (the cross-template-widget case). Null means no disk cache exists for this
    /// source, so the carried-file path alone decides.
    /// </summary>
    Func<string, Task<byte[]?>>? ReadLastKnownGood { get; }
}
