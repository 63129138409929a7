/*
 * Join request carrying a GamePlayer; both constructors set the join_table type, and the
 * parameterless one leaves Player null.
 */
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.ClientServer.WsMessages;

public class JoinTableMessage : GuidMessage
{
    public JoinTableMessage(GamePlayer player)
    {
        Player = player;
        MessageType = "join_table";
    }

    // Client -> Server
    public static string MType = "join_table";
    [JsonProperty(Order = 3)] public GamePlayer Player { get; set; }

    public JoinTableMessage()
    {
        MessageType = MType;
    }
}
