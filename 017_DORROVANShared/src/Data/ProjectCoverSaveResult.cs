/*
 * Holds the outcome of saving a project cover, including source size and whether it was
 * rerendered.
 */
namespace DORROVAN.Shared.Data;

public readonly record struct ProjectCoverSaveResult(
    bool Saved,
    int SourceWidth,
    int SourceHeight,
    bool Rerendered,
    string? Error)
{
    /// <summary>
    /// Failure zeroes both sizes and clears Rerendered.
    /// </summary>
    public static ProjectCoverSaveResult Failed(string error) =>
        new(Saved: false, SourceWidth: 0, SourceHeight: 0, Rerendered: false, Error: error);
}
