/*
 * Ends a table with a list of GameScore entries, which stays empty unless filled; its type is end.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.ClientServer.WsMessages;

public class EndTableMessage : GuidMessage
{
    // Client -> Server
    public static string MType = "end";

    [JsonProperty(Order = 3)] public List<GameScore> Scores { get; set; } = new();

    public EndTableMessage()
    {
        MessageType = MType;
    }
}
