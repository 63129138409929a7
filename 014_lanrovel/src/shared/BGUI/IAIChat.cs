using lanrovel.shared.PluginsMgr;
using Microsoft.Extensions.AI;

namespace lanrovel.shared.BGUI;

/// <summary>
/// Public interface for the AI chat service: connection handling and streaming responses.
/// </summary>
public interface IAIChat : IAsyncDisposable
{
    /// <summary>
    /// Establishes the connection to the AI backend.
    /// </summary>
    Task ConnectAsync();

    /// <summary>
    /// Closes the connection gracefully.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// True if the connection is active.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Identifier of the in-progress conversation (see EnsureConversationId
    /// and NewConversation). Null until a conversation is opened.
    /// </summary>
    string? ConversationId { get; }

    /// <summary>
    /// Opens the conversation the agent's requests will be stored under: the existing one,
    /// or a new conversation on first use.
    /// </summary>
    /// <returns>the conversation id.</returns>
    string EnsureConversationId();

    /// <summary>
    /// Drops the in-progress conversation so the next query opens a fresh one.
    /// Raises OnConversationReset.
    /// </summary>
    void NewConversation();

    /// <summary>
    /// Raised when NewConversation drops an in-progress conversation, so the view can
    /// clear its transcript.
    /// </summary>
    event Action? OnConversationReset;

    /// <summary>
    /// Raised once a tool results in a plugin edit, carrying the modified plugin's info.
    /// </summary>
    event Action<PluginInfo>? OnPluginModified;

    /// <summary>
    /// Raised when the conversation's context usage reaches a warning level.
    /// </summary>
    event Action<ContextWarning>? OnContextWarning;

    /// <summary>
    /// Registers the provider of the per-query tool set; null clears it.
    /// </summary>
    void SetToolProvider(Func<IEnumerable<AIFunction>?>? toolProvider);

    /// <summary>
    /// Sends a prompt to the server, streaming the response to the given handlers
    /// (see <see cref="QueryAgentOptions"/>).
    /// </summary>
    Task SendMessageAsync(string userPrompt, QueryAgentOptions? options = null);

    /// <summary>
    /// Cancels the query currently in flight, for the Stop button.
    /// </summary>
    void CancelCurrent();

    /// <summary>
    /// Creates a new session with the same connection settings as this one.
    /// </summary>
    IAIChat CreateNewSession();
}
