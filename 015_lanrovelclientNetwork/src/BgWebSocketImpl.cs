#nullable enable

using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.WsMessages;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.Network;

internal class BgWebSocketImpl : IBgWebSocket, IAsyncDisposable
{
    private const int MAX_MESSAGE_SIZE = 10 * 1024 * 1024; // 10MB max message size
    private const int BUFFER_SIZE = 64 * 1024; // 64KB buffer
    
    // Reconnection settings
    private const int RECONNECT_BASE_DELAY_MS = 1000; // 1 second
    private const int RECONNECT_MAX_DELAY_MS = 32000; // 32 seconds
    private const int RECONNECT_MAX_ATTEMPTS = 10;
    
    // The close descriptions the server sends when a table is definitively over — a finished work is never
    // reloaded (the handle answers "No active work"), so reconnecting is pointless and must not happen.
    private static readonly string[] TableFinalCloseDescriptions =
        ["Table ended", "Table cancelled", "Creator disconnected from active table"];

    // Disposing keeps closing the WebSocket for at most this long before giving up.
    private const int DISPOSE_CLOSE_TIMEOUT_MS = 5000;

    private CancellationTokenSource? _cts;
    private ClientWebSocket? _webSocket;
    private readonly ILogger<BgWebSocketImpl> _logger;
    private readonly Uri _endpoint;
    private readonly SynchronizationContext? _eventContext; // Captured context for event callbacks

    // Metrics tracking
    private long _messagesSent;
    private long _messagesReceived;
    private long _bytesSent;
    private long _bytesReceived;
    private long _sendErrors;
    private long _receiveErrors;
    private DateTime? _connectedAt;

    // Disposal flags.
    private volatile bool _disposed;
    private int _disposeStarted;

    // Reconnection state
    private volatile bool _intentionalClose;
    private int _reconnectAttempts;
    private long _reconnectAttemptTotal;
    private long _reconnectSuccesses;
    private volatile string? _lastCloseDescription;

    // Outcome of the receive step.
    private enum ReceiveOutcome { Message, DeserializeError, Closed }

    private Task? CollectorTask { get; set; }

    // True on the collector's own flow, including the message handlers it awaits.
    private readonly AsyncLocal<bool> _inCollector = new();

    public event MessageReceivedHandler? MessageReceivedAsync;
    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public event EventHandler<WebSocketErrorEventArgs>? Error;

    /// <summary>
    /// Matching ignores case and needs the whole description; a null description is never final.
    /// </summary>
    internal static bool IsTableFinalClose(string? description) =>
        description != null &&
        Array.Exists(TableFinalCloseDescriptions, d => string.Equals(d, description, StringComparison.OrdinalIgnoreCase));

    private readonly ConcurrentDictionary<string, TaskCompletionSource<GuidMessage>> _pending = new();
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private MessageFactory MessageFactory { get; set; } = MessageFactory.ForClient();

    public BgWebSocketImpl(ILogger<BgWebSocketImpl> logger, Uri endpoint)
    {
        _logger = logger;
        _endpoint = endpoint;
        // Captured at construction, so event callbacks go to the context of the thread that
        // created the instance, or run inline when there was none.
        _eventContext = SynchronizationContext.Current;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(BgWebSocketImpl));
    }

    #region Event Handling

    private async Task RaiseMessageReceivedAsync(MessageBase message, string? rawJson = null)
    {
        var handlers = MessageReceivedAsync;
        if (handlers == null) return;

        foreach (var handler in handlers.GetInvocationList().Cast<MessageReceivedHandler>())
        {
            try
            {
                var args = new MessageReceivedEventArgs(message, rawJson);
                if (_eventContext != null)
                {
                    // Post to captured context (UI thread)
                    await InvokeOnEventContextAsync(handler, args);
                }
                else
                {
                    // Invoke directly on current thread
                    await handler(args);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MessageReceivedAsync event handler");
            }
        }
    }

    private Task InvokeOnEventContextAsync(MessageReceivedHandler handler, MessageReceivedEventArgs args)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        
        // Handlers run on the captured context one at a time; the loop awaits each before posting
        // the next.
        _eventContext!.Post(async _ =>
        {
            try
            {
                await handler(args);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MessageReceivedAsync event handler");
            }
            finally
            {
                // The task completes even when the handler throws, so the receive loop is never
                // left waiting on a failed handler.
                tcs.TrySetResult(true); // Always complete to avoid blocking
            }
        }, null);

        return tcs.Task;
    }

    private void RaiseConnectionStateChanged(WebSocketConnectionState state, string? reason = null)
    {
        try
        {
            var handler = ConnectionStateChanged;
            handler?.Invoke(this, new ConnectionStateChangedEventArgs(state, reason));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ConnectionStateChanged event handler");
        }
    }

    private void RaiseError(Exception exception, WebSocketErrorType errorType, string? context = null)
    {
        try
        {
            var handler = Error;
            handler?.Invoke(this, new WebSocketErrorEventArgs(exception, errorType, context));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in Error event handler");
        }
    }

    #endregion

    #region IBgWebSocket Implementation

    public bool IsConnected => _webSocket?.State == WebSocketState.Open;

    public WebSocketMetrics GetMetrics()
    {
        ThrowIfDisposed();

        return new WebSocketMetrics
        {
            MessagesSent = Interlocked.Read(ref _messagesSent),
            MessagesReceived = Interlocked.Read(ref _messagesReceived),
            BytesSent = Interlocked.Read(ref _bytesSent),
            BytesReceived = Interlocked.Read(ref _bytesReceived),
            SendErrors = Interlocked.Read(ref _sendErrors),
            ReceiveErrors = Interlocked.Read(ref _receiveErrors),
            PendingRequests = _pending.Count,
            QueuedMessages = 0, // We don't have internal queuing in this implementation
            IsConnected = IsConnected,
            ConnectedAt = _connectedAt,
            Uptime = _connectedAt.HasValue ? DateTime.UtcNow - _connectedAt.Value : null,
            ReconnectAttemptTotal = Interlocked.Read(ref _reconnectAttemptTotal),
            ReconnectSuccesses = Interlocked.Read(ref _reconnectSuccesses),
            CurrentReconnectAttempt = _reconnectAttempts
        };
    }

    async Task IBgWebSocket.OpenWebsocketAsync(CancellationToken ct)
    {
        await OpenCoreAsync(ct, forReconnect: false);
    }

    /// <summary>
    /// Whether an open should concede because the transport was stood down. For an intentional open the
    /// latch on a disposed instance is an invariant violation, so it throws; for a reconnect it is the
    /// normal ending, so it concedes.
    /// </summary>
    private bool StandDown(bool forReconnect)
    {
        // Both the dispose flag and the dispose-started marker count, so a reconnect that races an
        // in-flight DisposeAsync concedes before _disposed is finally set at the end of disposal.
        var disposing = _disposed || Volatile.Read(ref _disposeStarted) != 0;
        if (disposing && !forReconnect) throw new ObjectDisposedException(nameof(BgWebSocketImpl));
        // An intentional open on a live instance never concedes here; only the reconnect path
        // returns true, and then only once the instance is stood down.
        return forReconnect && (disposing || _intentionalClose);
    }

    /// <summary>
    /// Opens the transport. When <paramref name="forReconnect"/> is set it is the reconnect path, and it
    /// concedes quietly on a disposed instance or when the transport was stood down deliberately
    /// (<see cref="IBgWebSocket.CloseWebsocketAsync"/> or dispose), returning false.
    /// </summary>
    private async Task<bool> OpenCoreAsync(CancellationToken ct, bool forReconnect)
    {
        if (StandDown(forReconnect)) return false;

        await _connectionLock.WaitAsync(ct);
        try
        {
            if (_webSocket?.State == WebSocketState.Open)
                return true;

            // An intentional close raises the latch; an intentional open lowers it — unless the caller
            // is the reconnect path, in which case the latch must survive so nothing raced would revive
            // an open continuation.
            if (!forReconnect)
                _intentionalClose = false;

            try
            {
                RaiseConnectionStateChanged(WebSocketConnectionState.Connecting, "Initiating connection");

                // The previous token source is swapped out rather than disposed here;
                // CloseWebsocketAsync reads this field without the lock, so publishing it
                // atomically lets a racing close cancel the new token.
                Interlocked.Exchange(ref _cts, CancellationTokenSource.CreateLinkedTokenSource(ct));

                // A close that arrived while we were starting up must not be undone; if there is nothing
                // to connect to, concede.
                if (_intentionalClose || _disposed || Volatile.Read(ref _disposeStarted) != 0)
                    throw new OperationCanceledException("The WebSocket was closed while it was opening.");

                _webSocket = new ClientWebSocket();

                // Keep-alive pings (DEV-53): browser WebSockets carry their own keep-alive, so the options
                // are a native-client concept only. Keep-alives are suppressed under a debugger: a session
                // paused in the IDE reads as a dead connection to the server and is torn down.
                if (!Debugger.IsAttached)
                {
                    try
                    {
                        _webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Browser runtime — the platform owns keep-alive there.
                    }
                }

                await _webSocket.ConnectAsync(_endpoint, _cts.Token);
                _connectedAt = DateTime.UtcNow;
                _lastCloseDescription = null;
                _logger.LogInformation("Successful WebSocket connection to {WsUrl}", _endpoint);

                //start listening to server on seperate thread
                CollectorTask = Task.Run(() => CollectIncomingTask(_cts.Token));

                RaiseConnectionStateChanged(WebSocketConnectionState.Connected, "Connection established");
                return true;
            }
            catch (Exception e)
            {
                // On any failure the half-built socket and its token source are dropped, so
                // IsConnected reads false and the next open starts from nothing.
                _cts?.Dispose();
                _cts = null;
                _webSocket?.Dispose();
                _webSocket = null;

                // A close that overtook the open is an outcome, not a failure to report.
                if (e is OperationCanceledException &&
                    (_intentionalClose || _disposed || Volatile.Read(ref _disposeStarted) != 0))
                {
                    _logger.LogInformation("Opening the WebSocket to {WsUrl} was overtaken by a close", _endpoint);
                }
                else
                {
                    _logger.LogError(e, "Failed to initiate a WebSocket connection to {WsUrl}", _endpoint);
                }

                RaiseConnectionStateChanged(WebSocketConnectionState.Disconnected, $"Connection failed: {e.Message}");
                RaiseError(e, WebSocketErrorType.Connection, "Failed to open WebSocket connection");
                // The exception is rethrown after the events are raised; the reconnect loop relies
                // on this to tell a failed attempt from a conceded one.
                throw;
            }
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    async Task IBgWebSocket.CloseWebsocketAsync()
    {
        // Returns without raising state events once disposal has completed.
        if (_disposed) return;
        
        // The latch is raised and, unless the socket is already open, the token cancelled before
        // waiting on the lock, so an open that already holds the lock sees the close at its second
        // check or has its ConnectAsync cancelled.
        _intentionalClose = true;
        Interlocked.MemoryBarrier();
        if (_webSocket?.State != WebSocketState.Open)
            CancelQuietly(Volatile.Read(ref _cts));

        await _connectionLock.WaitAsync();
        try
        {
            // Raised again under the lock so it holds regardless of what a concurrent open did
            // with it before the lock was released.
            _intentionalClose = true;

            try
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Best-effort owner hand-off: CloseAsync completes when the server's close frame arrives,
                // so the server tears the table down while it is still up. Ignore failures — a dropped
                // connection rides onto the same path through the close frame.
                if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", closeCts.Token);
                }

                _cts?.Cancel();

                if (CollectorTask != null && !_inCollector.Value)
                {
                    // Waiting for the collector ensures no message handler or reconnect is still
                    // running from this connection when its socket is disposed below; a close
                    // called from within the collector does not wait for itself.
                    await CollectorTask;
                }
            }
            catch (WebSocketException)
            {
                // Already broken — treat as closed.
            }
            catch (OperationCanceledException)
            {
                //no problem, we are about to shut it down anyway
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"CloseWebsocket error, ignoring");
                RaiseError(ex, WebSocketErrorType.General, "Error during WebSocket close");
            }
            finally
            {
                // Every waiting request is failed rather than left to time out, since no reply can
                // arrive on this connection after it is disposed.
                FailAllPending(new InvalidOperationException("WebSocket connection closed"));

                _webSocket?.Dispose();
                _webSocket = null;
                CollectorTask = null;
            }

            _cts?.Dispose();
            _cts = null;
            _connectedAt = null;
            _logger.LogInformation($"Closed WebSocket connection");
            RaiseConnectionStateChanged(WebSocketConnectionState.Disconnected, "Connection closed intentionally");
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { /* already disposed */ }
    }

    async ValueTask IBgWebSocket.SendMessageAsync(MessageBase message, CancellationToken ct)
    {
        ThrowIfDisposed();
        if (_webSocket?.State != WebSocketState.Open)
            throw new InvalidOperationException("WebSocket is not connected.");

        var messageString = message.ToJson();
        var messageBytes = Encoding.UTF8.GetBytes(messageString);
        var buffer = new ArraySegment<byte>(messageBytes);

        await _sendLock.WaitAsync(ct);
        try
        {
            await _webSocket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, ct);

            // Track sent message
            Interlocked.Increment(ref _messagesSent);
            Interlocked.Add(ref _bytesSent, messageBytes.Length);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _sendErrors);
            _logger.LogCritical(ex, "SendAsync error");
            RaiseError(ex, WebSocketErrorType.Send, $"Failed to send message of type {message.GetType().Name}");
            throw;
        }
        finally
        {
            _sendLock.Release();
        }
        
        _logger.LogDebug("↑ {Message}", messageString);
    }

    public async Task<GuidMessage> SendRequestAndWaitAsync(GuidMessage request, TimeSpan timeout,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        
        if (_webSocket?.State != WebSocketState.Open)
            throw new InvalidOperationException("WebSocket is not connected.");

        var messageGuid = request.Guid;

        var tcs = new TaskCompletionSource<GuidMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Guids must be unique among requests in flight; a duplicate is refused before anything is
        // sent, so the first waiter keeps its entry.
        if (!_pending.TryAdd(messageGuid, tcs))
            throw new InvalidOperationException("A pending request already exists for messageGuid " + messageGuid);

        try
        {
            await ((IBgWebSocket)this).SendMessageAsync(request, ct);
        }
        catch
        {
            // If the send fails the entry is removed so it cannot be resolved later by an
            // unrelated message or by FailAllPending.
            _pending.TryRemove(messageGuid, out _);
            throw;
        }

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Under a debugger no timeout is set, so a request paused at a breakpoint waits until the
        // caller's token cancels or a reply arrives.
        if (!Debugger.IsAttached)
        {
            linkedCts.CancelAfter(timeout);
        }

        // The timeout fails the request only if the reply has not removed the entry first;
        // whichever side removes it owns the completion.
        using var reg = linkedCts.Token.Register(() =>
        {
            if (_pending.TryRemove(messageGuid, out var source))
                source.TrySetException(new TimeoutException($"No response for {messageGuid} within {timeout}."));
        });

        // Cancellation by the caller's token surfaces here as a TimeoutException, since the
        // registration reports every cancel that way.
        var response = await tcs.Task.ConfigureAwait(false);
        _logger.LogDebug("SendRequestAndWaitAsync received response for {MessageGuid}", messageGuid);
        return response;
    }


    private async Task CollectIncomingTask(CancellationToken ct)
    {
        _inCollector.Value = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Reset reconnect ceiling once stable for 5s — otherwise a flap during an outage
                // leaves the connection stuck at the cap even after the server comes back.
                if (_reconnectAttempts > 0
                    && DateTime.UtcNow - _connectedAt is { } lived
                    && lived > TimeSpan.FromSeconds(5))
                {
                    _reconnectAttempts = 0;
                }

                var (outcome, message, rawJson) = await ReceiveMessage(ct);

                if (outcome == ReceiveOutcome.Message)
                {
                    // Handlers see the message before the pending request is resolved, so a
                    // handler's effects are visible to the awaiting caller once its task
                    // completes.
                    await RaiseMessageReceivedAsync(message!, rawJson);

                    if (message is GuidMessage gm)
                    {
                        var id = gm.Guid;
                        if (_pending.TryRemove(id, out var tcs))
                        {
                            // An error and a violation resolve the pending send with THAT TURN's outcome:
                            // a ViolationNotif is keyed by the ANSWER's guid, so the waiting answer is the
                            // one it rejects — without this the send hangs until it times out and the
                            // caller reports the wrong failure. A TurnOrderMismatch is the exception:
                            // the server's copy of the answered turn is already applied (this side ran
                            // ahead while the work was slow), so the answer itself succeeded and the
                            // session resolves locally.
                            if (gm is ErrorResponse err)
                            {
                                // The pending request is completed successfully with the
                                // ErrorResponse itself, so the caller must check the returned type
                                // for this code.
                                if (err.Code == "TurnOrderMismatch")
                                    tcs.TrySetResult(gm);
                                else
                                    tcs.TrySetException(new ErrorResponseException(err.Code, err.Message));
                            }
                            else if (gm is ViolationNotif notif)
                            {
                                tcs.TrySetException(new InvalidOperationException(
                                    $"Violation for {id}: Turn {notif.TurnIndex} - {notif.Payload} (by {notif.PlayerUid})"));
                            }
                            else
                            {
                                tcs.TrySetResult(gm);
                            }
                        }
                    }
                }
                else if (outcome == ReceiveOutcome.DeserializeError)
                {
                    // A bad frame must not reconnect-storm the connection.
                    continue;
                }
                else if (outcome == ReceiveOutcome.Closed)
                {
                    // Checked before the table-final close so a takeover reports Replaced rather
                    // than TableClosed.
                    if (string.Equals(_lastCloseDescription, "Reconnecting from another location", StringComparison.OrdinalIgnoreCase))
                    {
                        // The server closed us because this identity ("who I am" in a link) connected from
                        // elsewhere — e.g. the same invite link opened in another browser/profile. Reconnecting
                        // would just reclaim the identity and displace that client right back, so stop here.
                        _intentionalClose = true;
                        _logger.LogWarning("Connection replaced by another client using the same identity (e.g. the same invite link opened elsewhere). Not reconnecting.");
                        RaiseConnectionStateChanged(WebSocketConnectionState.Replaced,
                            "Replaced by another connection with the same identity (same invite link opened elsewhere)");
                        break;
                    }

                    if (IsTableFinalClose(_lastCloseDescription))
                    {
                        // "Table ended/cancelled" is final: the work is removed from memory, so a reconnect
                        // would only dead-end on "No active work" and then flap between states.
                        _intentionalClose = true;
                        _logger.LogInformation("The server closed the table ({Reason}). Not reconnecting.",
                            _lastCloseDescription);
                        RaiseConnectionStateChanged(WebSocketConnectionState.TableClosed, _lastCloseDescription);
                        break;
                    }

                    RaiseConnectionStateChanged(WebSocketConnectionState.Disconnected, "Remote close received");

                    // Try to reconnect if not intentionally closed
                    if (!_intentionalClose && !_disposed)
                    {
                        // The reconnect runs outside this loop, which is about to end; the
                        // reopened connection starts a fresh collector.
                        _ = Task.Run(() => AttemptReconnection()); // Fire and forget reconnection
                    }

                    break;
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogInformation(ex, "CollectIncomingTask cancelled");
                break;
            }
            catch (WebSocketException wsEx)
            {
                _logger.LogError(wsEx, "CollectIncomingTask WebSocket error");
                RaiseError(wsEx, WebSocketErrorType.Receive, "WebSocket error in receive loop");
                RaiseConnectionStateChanged(WebSocketConnectionState.Disconnected, $"WebSocket error: {wsEx.Message}");
                // Pending requests fail immediately with the transport error instead of waiting
                // for their timeouts.
                FailAllPending(wsEx);

                // Try to reconnect if not intentionally closed
                if (!_intentionalClose && !_disposed)
                {
                    _ = Task.Run(() => AttemptReconnection()); // Fire and forget reconnection
                }

                break;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "CollectIncomingTask error");
                RaiseError(e, WebSocketErrorType.General, "Unexpected error in receive loop");
                RaiseConnectionStateChanged(WebSocketConnectionState.Disconnected, $"Unexpected error: {e.Message}");
                FailAllPending(e);

                // Try to reconnect if not intentionally closed
                if (!_intentionalClose && !_disposed)
                {
                    _ = Task.Run(() => AttemptReconnection()); // Fire and forget reconnection
                }

                break;
            }
        }

        _logger.LogInformation("CollectIncomingTask ended");
    }

    private async Task<(ReceiveOutcome outcome, MessageBase? message, string? rawJson)> ReceiveMessage(CancellationToken ct)
    {
        var message = await ReceiveString(ct);

        // A null string covers a close frame and a cancelled receive alike, so both end the loop
        // as Closed.
        if (message == null)
            return (ReceiveOutcome.Closed, null, null);

        MessageBase? result;
        try
        {
            result = MessageFactory.DeserializeMessage(message);

            // Track received message
            Interlocked.Increment(ref _messagesReceived);
            // Only successfully deserialized messages count towards the received totals; failures
            // count as receive errors.
            Interlocked.Add(ref _bytesReceived, Encoding.UTF8.GetByteCount(message));
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _receiveErrors);
            _logger.LogError(ex, "Failed to deserialize incoming message");
            RaiseError(ex, WebSocketErrorType.Deserialization, $"Failed to deserialize message: {message}");
            return (ReceiveOutcome.DeserializeError, null, message);
        }

        if (result == null)
        {
            RaiseError(new InvalidOperationException("Deserialized message is null"),
                WebSocketErrorType.Deserialization, $"Message deserialized to null: {message}");
            return (ReceiveOutcome.DeserializeError, null, message);
        }

        return (ReceiveOutcome.Message, result, message);
    }

    private void FailAllPending(Exception ex)
    {
        // Get a snapshot of all pending requests and fail them all
        foreach (var kvp in _pending)
        {
            // TryRemove before completing means a request already resolved by a reply or timeout
            // is skipped rather than completed twice.
            if (_pending.TryRemove(kvp.Key, out var tcs))
            {
                tcs.TrySetException(ex);
            }
        }
    }

    /// <summary>Test seam for the reconnect path: reopening a disposed instance must no-op.</summary>
    internal Task<bool> ReconnectOpenAsync() =>
        OpenCoreAsync(CancellationToken.None, forReconnect: true);

    private async Task AttemptReconnection()
    {
        RaiseConnectionStateChanged(WebSocketConnectionState.Reconnecting, "Starting reconnection attempts");

        while (!_intentionalClose && !_disposed)
        {
            // The attempt count is shared with the collector, which resets it after a stable 5 s;
            // it is not reset on success here.
            _reconnectAttempts++;
            Interlocked.Increment(ref _reconnectAttemptTotal);

            // With a cap of 10, the eleventh pass gives up after ten failed attempts and raises
            // Failed.
            if (_reconnectAttempts > RECONNECT_MAX_ATTEMPTS)
            {
                _logger.LogError("Maximum reconnection attempts ({MaxAttempts}) exceeded, giving up", RECONNECT_MAX_ATTEMPTS);
                RaiseConnectionStateChanged(WebSocketConnectionState.Failed, $"Maximum reconnection attempts ({RECONNECT_MAX_ATTEMPTS}) exceeded");
                return;
            }

            // Per-attempt exponential back-off with cap: 1s, 2s, 4s, 8s, 16s, 32s, 32s, ...
            var delay = Math.Min(RECONNECT_BASE_DELAY_MS * (int)Math.Pow(2, _reconnectAttempts - 1),
                RECONNECT_MAX_DELAY_MS);
            _logger.LogWarning("Attempting reconnection #{Attempt} in {Delay}ms...", _reconnectAttempts, delay);

            await Task.Delay(delay);

            // Rechecked after the delay because a close or dispose may have arrived while waiting.
            if (_intentionalClose || _disposed) return;
            
            try
            {
                // The reconnect path concedes quietly when a dispose (or an intentional close) raced the
                // delay window — see OpenCoreAsync.
                if (!await ReconnectOpenAsync()) return;

                Interlocked.Increment(ref _reconnectSuccesses);
                _logger.LogInformation("Reconnection successful after {Attempts} attempts", _reconnectAttempts);
                // The reopened connection starts its own collector task.

                return;
            }
            catch (Exception) when (_intentionalClose || _disposed ||
                Volatile.Read(ref _disposeStarted) != 0)
            {
                return;
            }
            catch (Exception reconnectEx)
            {
                _logger.LogError(reconnectEx, "Reconnection attempt #{Attempt} failed", _reconnectAttempts);
                RaiseError(reconnectEx, WebSocketErrorType.Reconnection, $"Reconnection attempt #{_reconnectAttempts} failed");
                
                // Continue to next attempt (back-off happens at the top of the loop)
                continue;
            }
        }
    }

    private async Task<string?> ReceiveString(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
            return null;

        if (_webSocket == null)
            throw new InvalidOperationException("WebSocket is not initialized.");

        var buffer = ArrayPool<byte>.Shared.Rent(BUFFER_SIZE);
        try
        {
            var arraySegment = new ArraySegment<byte>(buffer);
            using (var ms = new MemoryStream())
            {
                try
                {
                    WebSocketReceiveResult wsReceiveResult;
                    do
                    {
                        wsReceiveResult = await _webSocket.ReceiveAsync(arraySegment, ct);

                        // Handle close messages
                        if (wsReceiveResult.MessageType == WebSocketMessageType.Close)
                        {
                            _logger.LogInformation("WebSocket close frame received. Status: {Status} {Description}",
                                wsReceiveResult.CloseStatus, wsReceiveResult.CloseStatusDescription);
                            // Stored so the collector can tell a takeover or a final table close
                            // from an ordinary drop.
                            _lastCloseDescription = wsReceiveResult.CloseStatusDescription;

                            // Complete the close handshake
                            try
                            {
                                // Uses no token so the handshake reply is still sent when the
                                // receive token has been cancelled.
                                await _webSocket.CloseOutputAsync(
                                    WebSocketCloseStatus.NormalClosure,
                                    "Close received",
                                    CancellationToken.None);
                            }
                            catch (Exception closeEx)
                            {
                                _logger.LogError(closeEx, "Error during CloseOutputAsync handshake");
                            }

                            return null; // Signal that connection is closed
                        }

                        // Check message size
                        if (wsReceiveResult.Count > 0)
                        {
                            ms.Write(buffer, 0, wsReceiveResult.Count);

                            // The check runs after each fragment, so memory grows by at most one
                            // 64 KB chunk beyond the 10 MB limit before the throw.
                            if (ms.Length > MAX_MESSAGE_SIZE)
                            {
                                _logger.LogError("Message exceeded maximum size of {MaxSize} bytes, actual size: {ActualSize}",
                                    MAX_MESSAGE_SIZE, ms.Length);
                                // An oversized message is thrown to the collector as a general
                                // error, which fails pending requests and reconnects.
                                throw new InvalidOperationException($"Message too large: {ms.Length} bytes exceeds maximum of {MAX_MESSAGE_SIZE} bytes");
                            }
                        }
                    } while (!wsReceiveResult.EndOfMessage);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.LogInformation(ex, "ReceiveAsync cancelled");
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogCritical(ex, "ReceiveAsync exception");
                    throw; // Re-throw to be handled by the receive loop
                }

                // A message with no bytes is reported as an empty string, not as a close.
                if (ms.Length == 0)
                    return string.Empty;

                var result = Encoding.UTF8.GetString(ms.ToArray());
                _logger.LogDebug("↓ {Message}", result);
                return result;
            }
        }
        finally
        {
            // The rented buffer is returned on every path, including close frames and exceptions.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    #endregion

    #region IAsyncDisposable Implementation

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Make dispose callable repeatedly. Completes successfully on repeat calls.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            return;

        try
        {
            // Close the transport first — but never let a stalled close strand the disposal. The close
            // waits on a round trip with the server, so a wedged link (the very deaths keep-alive pings
            // are meant to catch) must not fail or hang the dispose.
            var close = ((IBgWebSocket)this).CloseWebsocketAsync();
            // The close keeps running past the timeout; disposal finishes without it and the
            // socket may still be released later by that close.
            bool closed = await Task.WhenAny(close, Task.Delay(DISPOSE_CLOSE_TIMEOUT_MS)) == close;
            if (closed)
                await close;
            else
                _logger.LogWarning("Closing the WebSocket did not finish within {Timeout} ms during dispose; disposing anyway",
                    DISPOSE_CLOSE_TIMEOUT_MS);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error closing WebSocket during dispose");
        }

        // Set last so the close above, which returns early once this is set, still runs during
        // disposal.
        _disposed = true;

        GC.SuppressFinalize(this); // no finalizer, but harmless
    }

    #endregion
}
