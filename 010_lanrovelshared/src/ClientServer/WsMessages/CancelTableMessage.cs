/*
 * Cancel request with a free-text reason that defaults to an empty string; its type is
 * cancel_table.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.WsMessages;

public class CancelTableMessage : GuidMessage
{
    // Client -> Server
    public static string MType = "cancel_table";

    [JsonProperty(Order = 3)] public string Reason { get; set; } = "";

    public CancelTableMessage()
    {
        MessageType = MType;
    }
}
