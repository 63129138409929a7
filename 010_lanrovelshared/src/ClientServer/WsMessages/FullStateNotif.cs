/*
 * Snapshot of one table and its players; both properties start null, and the Order values begin at
 * 4.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.ClientServer.WsMessages;

public class FullStateNotif : GuidMessage
{
    // Server -> Client
    public static string MType = "_state_notif";

    [JsonProperty(Order = 4)] public GameTable Table { get; set; }
    [JsonProperty(Order = 5)] public List<GamePlayer> Players { get; set; }

    public FullStateNotif()
    {
        MessageType = MType;
    }
}
