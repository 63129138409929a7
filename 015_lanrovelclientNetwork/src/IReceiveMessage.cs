using lanrovel.shared.ClientServer.WsMessages;

namespace lanrovel.client.Network;

/// <summary>
/// App-supplied handler for server notifications. Members with default bodies are optional; every
/// other notification must be implemented, since MessageDemux calls each one.
/// </summary>
public interface IReceiveMessage
{
    Task TableActivated(TableActivatedNotif notif);
    Task TableEnded(TableEndedNotif notif);
    Task TableCancelled(TableCancelledNotif notif);
    // Per-personal-table scores; no-op by default so a UI consumer can opt in.
    Task TableScored(TableScoredNotif notif) => Task.CompletedTask;
    // A table has been swapped to a new one with the same players
    // the UI can consume this information to update current table/score in memory
    Task TableSwap(TableSwapNotif notif) => Task.CompletedTask;
    Task PlayerJoined(PlayerJoinedNotif notif);
    Task PlayerLeft(PlayerLeftNotif notif);
    Task PlayerDisconnected(PlayerDisconnectedNotif notif) => Task.CompletedTask;
    Task PlayerJoinRequest(PlayerJoinRequestNotif notif);
    Task Play(PlayNotif notif);
    Task Violation(ViolationNotif notif);
    Task FullState(FullStateNotif notif);
    Task PlayCertificate(PlayCertificateNotif notif);
    Task CliCli(CliCliNotif notif);
    /// <summary>
    /// Receives ErrorResponse messages that reach the demux as notifications, not those returned
    /// through SendRequestAndWaitAsync.
    /// </summary>
    Task Error(ErrorResponse error);
}
