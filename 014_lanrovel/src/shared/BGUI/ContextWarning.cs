namespace lanrovel.shared.BGUI;

/// <summary>
/// Event arguments for context window warning events.
/// Emitted when conversation is approaching or exceeding model context limits.
/// </summary>
/// <param name="Severity">Severity level indicating the urgency of the warning.</param>
/// <param name="EstimatedTokens">Estimated number of tokens in the current conversation context.</param>
/// <param name="ModelLimit">Maximum token limit for the selected model.</param>
/// <param name="PercentUsed">Percentage of context limit that has been used (0-100+).</param>
/// <param name="Message">User-facing message describing the warning and recommended action.</param>
public sealed record ContextWarning(
    ContextWarningSeverity Severity,
    int EstimatedTokens,
    int ModelLimit,
    int PercentUsed,
    string Message);

/// <summary>
/// Severity levels for context window warnings, indicating urgency.
/// </summary>
public enum ContextWarningSeverity
{
    /// <summary>
    /// Informational notice.
    /// </summary>
    Info = 0,

    /// <summary>
    /// Context usage is getting high.
    /// </summary>
    Warning = 1,

    /// <summary>
    /// Context usage reaching or exceeding the limit.
    /// </summary>
    Critical = 2
}

/// <summary>
/// Event delegate for context warning notifications.
/// </summary>
/// <param name="warning">Warning information</param>
public delegate void ContextWarningHandler(ContextWarning warning);
