/*
 * Same CType/CPayload pair as CliCliMessage but without a To field, stamped with the _cli type.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.WsMessages;

/**
 * CLI → Client notification.
 */
public class CliCliNotif : MessageBase
{
    // Server -> Client
    public static string MType = "_cli";

    [JsonProperty(Order = 2)] public string CType { get; set; } = "";
    [JsonProperty(Order = 3)] public string CPayload { get; set; } = "";

    public CliCliNotif()
    {
        MessageType = MType;
    }
}
