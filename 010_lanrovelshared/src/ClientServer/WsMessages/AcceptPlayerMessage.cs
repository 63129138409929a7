/*
 * Message naming one player by uid; the constructor sets MessageType to accept_player.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.WsMessages;

public class AcceptPlayerMessage : GuidMessage
{
    // Client -> Server
    public static string MType = "accept_player";

    [JsonProperty(Order = 3)] public string PlayerUid { get; set; } = "";

    public AcceptPlayerMessage()
    {
        MessageType = MType;
    }
}
