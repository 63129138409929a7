namespace DORROVAN.Shared.Data;

/// <summary>One place a recipe stopped fitting the format.</summary>
public sealed record SetupTimelineIssue(string Path, string Kind, string Message)
{
    /// <summary>
    /// Format: path, kind in brackets, then message.
    /// </summary>
    public override string ToString() => $"{Path} [{Kind}] {Message}";
}

/// <summary>A recipe that could not be read — carries the full list of issues.</summary>
public sealed class SetupTimelineFormatException : Exception
{
    public SetupTimelineFormatException(IReadOnlyList<SetupTimelineIssue> issues)
        : base(string.Join(Environment.NewLine, issues))
    {
        Issues = issues;
    }

    public IReadOnlyList<SetupTimelineIssue> Issues { get; }
}
