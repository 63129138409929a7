using lanrovel.shared.ClientServer;

namespace lanrovel.client.Network;

/// <summary>
/// Async event delegate, so the socket can await handlers. A handler that throws surfaces to
/// whoever raises the event.
/// </summary>
public delegate Task MessageReceivedHandler(MessageReceivedEventArgs e);

/// <summary>
/// Data for a received message.
/// </summary>
public class MessageReceivedEventArgs : EventArgs
{
    /// <summary>
    /// The deserialized message.
    /// </summary>
    public MessageBase Message { get; }
    
    /// <summary>
    /// The raw JSON string that was received (before deserialization).
    /// </summary>
    public string? RawJson { get; }
    
    /// <summary>
    /// Timestamp when the message was received.
    /// </summary>
    public DateTime ReceivedAt { get; }

    /// <summary>
    /// A null message is rejected here, so handlers can rely on Message being set. RawJson may be
    /// null.
    /// </summary>
    public MessageReceivedEventArgs(MessageBase message, string? rawJson = null)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        RawJson = rawJson;
        // The timestamp is taken in UTC at construction, not when the frame arrived on the wire.
        ReceivedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Data for a connection state change.
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// The new connection state.
    /// </summary>
    public WebSocketConnectionState State { get; }
    
    /// <summary>
    /// Optional reason or error message for the state change.
    /// </summary>
    public string? Reason { get; }
    
    /// <summary>
    /// Timestamp of the state change.
    /// </summary>
    public DateTime ChangedAt { get; }

    public ConnectionStateChangedEventArgs(WebSocketConnectionState state, string? reason = null)
    {
        State = state;
        Reason = reason;
        // UTC, so state-change times can be compared across machines and time zones without
        // conversion.
        ChangedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Data for a WebSocket error.
/// </summary>
public class WebSocketErrorEventArgs : EventArgs
{
    /// <summary>
    /// The exception that occurred.
    /// </summary>
    public Exception Exception { get; }
    
    /// <summary>
    /// Context about what was happening when the error occurred.
    /// </summary>
    public WebSocketErrorType ErrorType { get; }
    
    /// <summary>
    /// Optional additional context about the error.
    /// </summary>
    public string? Context { get; }
    
    /// <summary>
    /// Timestamp when the error occurred.
    /// </summary>
    public DateTime OccurredAt { get; }

    public WebSocketErrorEventArgs(
        Exception exception, 
        WebSocketErrorType errorType, 
        string? context = null)
    {
        // The exception is required, because the error event always carries a cause. Context is
        // optional.
        Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        ErrorType = errorType;
        Context = context;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Snapshot of WebSocket performance counters.
/// </summary>
public class WebSocketMetrics
{
    /// <summary>
    /// Init-only snapshot. Values are frozen when GetMetrics builds the object and do not track the
    /// live socket.
    /// </summary>
    public long MessagesSent { get; init; }
    public long MessagesReceived { get; init; }
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public long SendErrors { get; init; }
    public long ReceiveErrors { get; init; }
    public int PendingRequests { get; init; }
    public int QueuedMessages { get; init; }
    public bool IsConnected { get; init; }
    public DateTime? ConnectedAt { get; init; }
    public TimeSpan? Uptime { get; init; }

    // Reconnect observability — totals never decrement, so a dashboard can
    // tell "flapping" from "one long outage" by subtracting value across two scrapes.
    // CurrentReconnectAttempt is the operator's at-a-glance "where are we right now?"
    // indicator while backoff is under way (0 otherwise).
    public long ReconnectAttemptTotal { get; init; }
    public long ReconnectSuccesses { get; init; }
    public int CurrentReconnectAttempt { get; init; }

    public override string ToString()
    {
        // The error count is the sum of send and receive errors. Uptime prints as hh:mm:ss, so
        // spans of 24 hours or more lose the day part, and a null Uptime prints N/A.
        return $"WebSocketMetrics[Connected={IsConnected}, " +
               $"Sent={MessagesSent}, Received={MessagesReceived}, " +
               $"Errors={SendErrors + ReceiveErrors}, " +
               $"Pending={PendingRequests}, Queued={QueuedMessages}, " +
               $"Uptime={Uptime?.ToString(@"hh\:mm\:ss") ?? "N/A"}, " +
               $"Reconnects(total={ReconnectAttemptTotal}, successes={ReconnectSuccesses}, current={CurrentReconnectAttempt})]";
    }
}

/// <summary>
/// The numeric values are explicit, so they stay stable if these states are logged or serialized as
/// numbers.
/// </summary>
public enum WebSocketConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
    Failed = 4,
    TableClosed = 5,
    Replaced = 6,
}

public enum WebSocketErrorType
{
    Send = 0,
    Receive = 1,
    Deserialization = 2,
    Connection = 3,
    Reconnection = 4,
    General = 5,
}
