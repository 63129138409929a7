/*
 * No fields beyond the base; the constructor sets the type to leave_table.
 */
namespace lanrovel.shared.ClientServer.WsMessages;

public class LeaveTableMessage : GuidMessage
{
    // Client -> Server
    public static string MType = "leave_table";

    public LeaveTableMessage()
    {
        MessageType = MType;
    }
}
