/*
 * Passes incoming server notifications on to the client's Stateless state machine. All methods but
 * two fire the matching typed trigger from the shared Triggers object, with the notification as
 * the argument, and return the machine's task, so the caller's await covers the transition and its
 * actions. PlayerDisconnected and TableSwap do not touch the machine. They call the callbacks
 * supplied at construction instead. The fsm and the Triggers object must belong together, because
 * each typed trigger is registered against one machine.
 */
using System;
using System.Threading.Tasks;
using lanrovel.client.Network;
using lanrovel.shared.ClientServer.WsMessages;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.FSM;

internal class ReceiveMessageImpl : IReceiveMessage
{
    /// <summary>
    /// The same machine the Triggers handles were registered on; here its State is read only for
    /// log messages.
    /// </summary>
    private readonly Stateless.StateMachine<shared.BGUI.State, Trigger> _fsm;
    private readonly Triggers _triggers;
    private readonly ILogger _logger;
    /// <summary>
    /// Called synchronously on the receive path, so an exception it throws escapes the interface
    /// method directly instead of arriving inside a returned task.
    /// </summary>
    private readonly Action<PlayerDisconnectedNotif> _playerDisconnected;
    private readonly Action<TableSwapNotif> _tableSwap;

    public ReceiveMessageImpl(
        Stateless.StateMachine<shared.BGUI.State, Trigger> fsm,
        Triggers triggers,
        ILogger logger,
        Action<PlayerDisconnectedNotif> playerDisconnected,
        Action<TableSwapNotif> tableSwap)
    {
        _fsm = fsm;
        _triggers = triggers;
        _logger = logger;
        _playerDisconnected = playerDisconnected;
        _tableSwap = tableSwap;
    }

    Task IReceiveMessage.PlayerDisconnected(PlayerDisconnectedNotif notif)
    {
        _playerDisconnected(notif);
        return Task.CompletedTask;
    }

    Task IReceiveMessage.TableSwap(TableSwapNotif notif)
    {
        _tableSwap(notif);
        return Task.CompletedTask;
    }

    Task IReceiveMessage.TableActivated(TableActivatedNotif notif)
    {
        _logger.LogDebug("Firing TableActivatedNotif trigger for table {TableUid} in state {State}", notif.Table.Uid, _fsm.State);
        return _fsm.FireAsync(_triggers.TableActivatedTrigger, notif);
    }

    Task IReceiveMessage.FullState(FullStateNotif notif)
    {
        // Table can be absent in a full-state notification, so the log writes the text "null"
        // instead of dereferencing it.
        _logger.LogDebug("FullState received (table={TableUid}) in state {State}",
            notif.Table != null ? notif.Table.Uid : "null", _fsm.State);
        return _fsm.FireAsync(_triggers.FullStateTrigger, notif);
    }

    /// <summary>
    /// The FireAsync task is returned without being awaited, so any failure in the transition
    /// surfaces where the caller awaits it.
    /// </summary>
    Task IReceiveMessage.TableEnded(TableEndedNotif notif)
        => _fsm.FireAsync(_triggers.TableEndedTrigger, notif);

    Task IReceiveMessage.TableCancelled(TableCancelledNotif notif)
        => _fsm.FireAsync(_triggers.TableCancelledTrigger, notif);

    Task IReceiveMessage.PlayerJoined(PlayerJoinedNotif notif)
        => _fsm.FireAsync(_triggers.PlayerJoinedTrigger, notif);

    Task IReceiveMessage.PlayerLeft(PlayerLeftNotif notif)
        => _fsm.FireAsync(_triggers.PlayerLeftTrigger, notif);

    /// <summary>
    /// The trigger is awaited here, not returned, so the debug line is written only after the
    /// transition and its actions finish without throwing.
    /// </summary>
    async Task IReceiveMessage.Play(PlayNotif notif)
    {
        await _fsm.FireAsync(_triggers.PlayTrigger, notif);
        _logger.LogDebug("PlayNotif processed");
    }

    Task IReceiveMessage.PlayCertificate(PlayCertificateNotif notif)
        => _fsm.FireAsync(_triggers.PlayCertificateTrigger, notif);

    Task IReceiveMessage.Violation(ViolationNotif notif)
        => _fsm.FireAsync(_triggers.ViolationTrigger, notif);

    Task IReceiveMessage.CliCli(CliCliNotif notif)
        => _fsm.FireAsync(_triggers.CliCliTrigger, notif);

    Task IReceiveMessage.Error(ErrorResponse errorResponse)
        => _fsm.FireAsync(_triggers.ErrorTrigger, errorResponse);

    Task IReceiveMessage.PlayerJoinRequest(PlayerJoinRequestNotif notif)
        => _fsm.FireAsync(_triggers.PlayerJoinRequestTrigger, notif);
}
