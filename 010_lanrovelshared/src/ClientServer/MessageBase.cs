using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer;

/// <summary>
/// Base of every websocket message. MessageType is written first, so a receiver can choose the
/// concrete class before reading the rest (see MessageFactory).
/// </summary>
public abstract class MessageBase
{
    [JsonProperty(Order = 1)] public string MessageType { get; set; } = "";

    public string ToJson() => SnakeSerializer.Serialize(this);
}

/// <summary>
/// A message with its own Guid: a request and the answer to it carry the same Guid.
/// </summary>
public abstract class GuidMessage : MessageBase
{
    [JsonProperty(Order = 2)] public string Guid { get; set; } = System.Guid.NewGuid().ToString();
}
