/*
 * Carries a CType/CPayload pair plus a To field. It derives from MessageBase rather than
 * GuidMessage, and its type is cli.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.WsMessages;

/**
 * Client → CLI message.
 */
public class CliCliMessage : MessageBase
{
    // Client -> Server
    public static string MType = "cli";

    [JsonProperty(Order = 2)] public string CType { get; set; } = "";
    [JsonProperty(Order = 3)] public string CPayload { get; set; } = "";
    [JsonProperty(Order = 4)] public string To { get; set; } = "";

    public CliCliMessage()
    {
        MessageType = MType;
    }
}
