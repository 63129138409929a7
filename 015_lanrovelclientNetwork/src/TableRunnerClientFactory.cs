using Microsoft.Extensions.Logging;

namespace lanrovel.client.Network;

/// <summary>
/// Wires the send and receive sides to a socket the caller already owns. Neither method opens,
/// closes or disposes the socket.
/// </summary>
public static class TableRunnerClientFactory
{
    /// <summary>
    /// Creates an ISendMessage bound to the provided IBgWebSocket.
    /// The caller is responsible for connecting and disposing the bgWebSocket.
    /// </summary>
    public static ISendMessage CreateSendMessage(IBgWebSocket bgWebSocket, ILogger logger)
    {
        return new SendMessageImpl(bgWebSocket, logger);
    }

    /// <summary>
    /// Subscribes to incoming WebSocket messages and dispatches them to the given IReceiveMessage.
    /// Returns an IDisposable — dispose it to unsubscribe.
    /// The caller is responsible for connecting and disposing the bgWebSocket.
    /// </summary>
    public static IDisposable SubscribeToMessages(IReceiveMessage receiveMessage, IBgWebSocket bgWebSocket)
    {
        // Keep the returned subscription. Disposing it is the only way to detach the handler from
        // the socket's event.
        return MessageDemux.SubscribeToMessages(receiveMessage, bgWebSocket);
    }
}
