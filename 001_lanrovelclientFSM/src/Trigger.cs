/*
 * The four triggers before TableActivatedNotif get no payload type here. Each of the twelve after
 * it has a typed payload registered in Triggers. Two callback delegates are also declared.
 */
namespace lanrovel.client.FSM;

public delegate void AcceptPayloadHandler(
    object payload, string playerUid, int turnIndex, string turnUid);

public delegate void CliCliHandler(string cType, string cPayload);

internal enum Trigger
{
    Start,
    Forfeit,
    Quit,
    GoToLobby,

    // Notifs (IReceiveMessage trigger-impl)
    TableActivatedNotif,
    TableEndedNotif,
    TableCancelledNotif,
    PlayerJoinedNotif,
    PlayerJoinRequestNotif,
    PlayerLeftNotif,
    PlayNotif,
    PlayCertificateNotif,
    ViolationNotif,
    CliCliNotif,
    FullStateNotif,
    ErrorResponse,
}
