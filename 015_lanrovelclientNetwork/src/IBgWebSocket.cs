using lanrovel.shared.ClientServer;

namespace lanrovel.client.Network;

/// <summary>
/// Owns the single live connection. The caller opens and disposes it, and every send and receive
/// path here goes through it.
/// </summary>
public interface IBgWebSocket : IAsyncDisposable
{
    /// <summary>
    /// An event that fires when a message is received, with full message context.
    /// </summary>
    event MessageReceivedHandler? MessageReceivedAsync;
    
    /// <summary>
    /// An event that fires when the connection state changes.
    /// </summary>
    event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

    /// <summary>
    /// An event that fires when an error occurs.
    /// </summary>
    event EventHandler<WebSocketErrorEventArgs>? Error;

    /// <summary>
    /// Gets whether the WebSocket is currently connected.
    /// </summary>
    bool IsConnected { get; }
    
    /// <summary>
    /// Gets comprehensive metrics about WebSocket performance.
    /// </summary>
    WebSocketMetrics GetMetrics();

    // Open the websocket
    Task OpenWebsocketAsync(CancellationToken ct = default);

    // Close a websocket manually
    Task CloseWebsocketAsync();

    // Send a message without awaiting a response.
    ValueTask SendMessageAsync(MessageBase message, CancellationToken ct = default);
    
    // Send a request and then await the response/notification with the same Guid, within the given timeout.
    Task<GuidMessage> SendRequestAndWaitAsync(GuidMessage request, TimeSpan timeout, CancellationToken ct = default);
}
