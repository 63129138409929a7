/*
 * Routes each message arriving on an IBgWebSocket to the matching IReceiveMessage callback by its
 * runtime type. SubscribeToMessages attaches one handler to MessageReceivedAsync and returns a
 * subscription object that later detaches that same delegate instance. Each received message
 * produces one awaited callback, and the handler's task is returned to whoever raises the event. A
 * message type with no case makes that task fault instead of being silently dropped.
 */
using System;
using System.Threading.Tasks;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.WsMessages;

namespace lanrovel.client.Network;

internal static class MessageDemux
{
    public static IDisposable SubscribeToMessages(IReceiveMessage receiveMessage, IBgWebSocket bgWebSocket)
    {
        // The lambda is kept in a local so the exact same delegate instance can be removed on
        // dispose; building a new lambda at unsubscribe time would not match and would leave the
        // handler attached.
        MessageReceivedHandler handler = e => DispatchMessage(e.Message, receiveMessage);

        bgWebSocket.MessageReceivedAsync += handler;

        return new MessageDemuxSubscription(bgWebSocket, handler);
    }

    private static async Task DispatchMessage(MessageBase message, IReceiveMessage receiveMessage)
    {
        switch (message)
        {
            case TableActivatedNotif notif:
                await receiveMessage.TableActivated(notif);
                break;
            case TableEndedNotif notif:
                await receiveMessage.TableEnded(notif);
                break;
            case TableCancelledNotif notif:
                await receiveMessage.TableCancelled(notif);
                break;
            case TableScoredNotif notif:
                await receiveMessage.TableScored(notif);
                break;
            case TableSwapNotif notif:
                await receiveMessage.TableSwap(notif);
                break;
            case PlayerJoinedNotif notif:
                await receiveMessage.PlayerJoined(notif);
                break;
            case PlayerLeftNotif notif:
                await receiveMessage.PlayerLeft(notif);
                break;
            case PlayNotif notif:
                await receiveMessage.Play(notif);
                break;
            case PlayCertificateNotif notif:
                await receiveMessage.PlayCertificate(notif);
                break;
            case ViolationNotif notif:
                await receiveMessage.Violation(notif);
                break;
            case FullStateNotif notif:
                await receiveMessage.FullState(notif);
                break;
            case CliCliNotif notif:
                await receiveMessage.CliCli(notif);
                break;
            case ErrorResponse notif:
                await receiveMessage.Error(notif);
                break;
            case PlayerJoinRequestNotif notif:
                await receiveMessage.PlayerJoinRequest(notif);
                break;
            case PlayerDisconnectedNotif notif:
                await receiveMessage.PlayerDisconnected(notif);
                break;
            default:
                // Any message type without a case above ends here, so the task returned to the
                // event raiser faults; what happens to that exception depends on how the socket
                // raises the event.
                throw new Exception($"Unkown message: ${message}");
        }
    }

    private class MessageDemuxSubscription : IDisposable
    {
        private readonly IBgWebSocket _webSocket;
        private readonly MessageReceivedHandler _handler;
        private bool _disposed;

        public MessageDemuxSubscription(IBgWebSocket webSocket, MessageReceivedHandler handler)
        {
            _webSocket = webSocket;
            _handler = handler;
        }

        public void Dispose()
        {
            // The flag makes Dispose repeatable: only the first call detaches the handler, and
            // later calls do nothing.
            if (!_disposed)
            {
                _webSocket.MessageReceivedAsync -= _handler;
                _disposed = true;
            }
        }
    }
}
