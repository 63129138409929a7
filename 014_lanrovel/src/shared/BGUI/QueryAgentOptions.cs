namespace lanrovel.shared.BGUI;

/// <summary>
/// Optional per-query handlers a client registers when sending a prompt. Assigning a
/// member overrides the chat's default for this single query only.
/// </summary>
public sealed class QueryAgentOptions
{
    /// <summary>
    /// Per-query system prompt (default: none).
    /// </summary>
    public string? SystemPrompt { get; set; }

    /// <summary>
    /// Each handler left null keeps the chat's default for this query.
    /// </summary>
    public ResponseStartedHandler? OnStarted { get; set; }
    public ResponseChunkHandler? OnChunk { get; set; }
    public ResponseEndedHandler? OnEnded { get; set; }
    public ResponseErrorHandler? OnError { get; set; }
    public ResponseCancelledHandler? OnCancelled { get; set; }

    /// <summary>
    /// Tool-call, tool-result and usage callbacks for this one query; null keeps the default.
    /// </summary>
    public ResponseToolCallHandler? OnToolCall { get; set; }
    public ResponseToolResultHandler? OnToolResult { get; set; }
    public ResponseUsageHandler? OnUsage { get; set; }
}
