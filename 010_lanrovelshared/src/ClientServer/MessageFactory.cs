using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using lanrovel.shared.ClientServer.WsMessages;

namespace lanrovel.shared.ClientServer;

/// <summary>
/// Turns a received frame into the message class registered for its message_type.
/// </summary>
public class MessageFactory
{
    private readonly Dictionary<string, Type> _types = new();

    /// <summary>
    /// The messages a client receives: the notifications (types that start with an underscore).
    /// </summary>
    public static MessageFactory ForClient() => new MessageFactory()
        .Register<ErrorResponse>().Register<CliCliNotif>().Register<FullStateNotif>()
        .Register<PlayCertificateNotif>().Register<PlayerDisconnectedNotif>().Register<PlayerJoinedNotif>()
        .Register<PlayerJoinRequestNotif>().Register<PlayerLeftNotif>().Register<PlayerRejectedResponse>()
        .Register<PlayNotif>().Register<TableActivatedNotif>().Register<TableCancelledNotif>()
        .Register<TableEndedNotif>().Register<TableScoredNotif>().Register<TableSwapNotif>()
        .Register<ViolationNotif>();

    public MessageFactory Register<T>() where T : MessageBase, new()
    {
        _types[new T().MessageType] = typeof(T);
        return this;
    }

    /// <summary>
    /// Throws on a frame that is not a JSON object or whose message_type is not registered.
    /// </summary>
    public MessageBase? DeserializeMessage(string json)
    {
        var messageType = (string?)JObject.Parse(json)["message_type"];
        if (messageType == null || !_types.TryGetValue(messageType, out var type))
            throw new InvalidOperationException($"Unknown message type: {messageType}");
        return (MessageBase?)SnakeSerializer.Deserialize(json, type);
    }
}
