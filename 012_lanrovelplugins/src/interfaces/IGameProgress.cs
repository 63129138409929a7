using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

/// <summary>
/// Optional: reports how close the current player is to going out.
/// </summary>
public interface IGameProgress
{
    /// <summary>
    /// Plain text describing the progress, or null/empty when there is nothing to report.
    /// </summary>
    string? DescribeProgress(BoardContextForMove context);
}
