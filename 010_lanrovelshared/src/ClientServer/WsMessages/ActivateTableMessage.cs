/*
 * Adds no fields to GuidMessage; the constructor sets its type to activate_table.
 */
namespace lanrovel.shared.ClientServer.WsMessages;

public class ActivateTableMessage : GuidMessage
{
    // Client -> Server
    public static string MType = "activate_table";

    public ActivateTableMessage()
    {
        MessageType = MType;
    }
}
