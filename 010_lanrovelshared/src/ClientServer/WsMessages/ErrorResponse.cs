/*
 * Error reply with a code, a message and a free-form parameter map;
 * TurnOrderMismatchParams.ToParams builds a map of this type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.WsMessages;

public class ErrorResponse : GuidMessage
{
    // Server -> Client
    public static string MType = "_error";

    [JsonProperty(Order = 3)] public string Code { get; set; } = "";
    [JsonProperty(Order = 4)] public string Message { get; set; } = "";
    [JsonProperty(Order = 5)] public Dictionary<string, object> Params { get; set; } = new();

    public ErrorResponse()
    {
        MessageType = MType;
    }

    /// <summary>
    /// With Guid g and code TurnOrderMismatch this prints "ErrorResponse[g]: TurnOrderMismatch - "
    /// followed by the message.
    /// </summary>
    public override string ToString() => $"ErrorResponse[{Guid}]: {Code} - {Message}";
}
