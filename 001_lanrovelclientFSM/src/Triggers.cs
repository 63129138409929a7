/*
 * Registers a payload type for each of the twelve notification triggers on one state machine and
 * keeps the typed handles that result. Firing code and transition configuration must use these
 * same handles. Stateless refuses a second parameter registration for the same trigger on a
 * machine, so one Triggers instance is built per machine. It must exist before ReceiveMessageImpl
 * fires anything and before handlers that read a payload are configured.
 */
using lanrovel.shared.ClientServer.WsMessages;

namespace lanrovel.client.FSM;

internal class Triggers
{
    /// <summary>
    /// Passing this handle to FireAsync makes the compiler require a TableActivatedNotif argument,
    /// and the fields below work the same way for their own payload types.
    /// </summary>
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<TableActivatedNotif> TableActivatedTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<TableEndedNotif> TableEndedTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<TableCancelledNotif> TableCancelledTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<PlayerJoinedNotif> PlayerJoinedTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<PlayerJoinRequestNotif> PlayerJoinRequestTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<PlayerLeftNotif> PlayerLeftTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<PlayNotif> PlayTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<PlayCertificateNotif> PlayCertificateTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<ViolationNotif> ViolationTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<CliCliNotif> CliCliTrigger;
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<FullStateNotif> FullStateTrigger;
    /// <summary>
    /// Its payload is ErrorResponse, not a notification type, which matches the receiver's Error
    /// method.
    /// </summary>
    public readonly Stateless.StateMachine<shared.BGUI.State, Trigger>.TriggerWithParameters<ErrorResponse> ErrorTrigger;

    /// <summary>
    /// fsm must be the machine later fired through these handles, and this constructor must not run
    /// twice for the same machine, or the repeated registration is rejected.
    /// </summary>
    public Triggers(Stateless.StateMachine<shared.BGUI.State, Trigger> fsm)
    {
        TableActivatedTrigger   = fsm.SetTriggerParameters<TableActivatedNotif>(Trigger.TableActivatedNotif);
        TableEndedTrigger       = fsm.SetTriggerParameters<TableEndedNotif>(Trigger.TableEndedNotif);
        TableCancelledTrigger   = fsm.SetTriggerParameters<TableCancelledNotif>(Trigger.TableCancelledNotif);
        PlayerJoinedTrigger     = fsm.SetTriggerParameters<PlayerJoinedNotif>(Trigger.PlayerJoinedNotif);
        PlayerJoinRequestTrigger = fsm.SetTriggerParameters<PlayerJoinRequestNotif>(Trigger.PlayerJoinRequestNotif);
        PlayerLeftTrigger       = fsm.SetTriggerParameters<PlayerLeftNotif>(Trigger.PlayerLeftNotif);
        PlayTrigger             = fsm.SetTriggerParameters<PlayNotif>(Trigger.PlayNotif);
        PlayCertificateTrigger  = fsm.SetTriggerParameters<PlayCertificateNotif>(Trigger.PlayCertificateNotif);
        ViolationTrigger        = fsm.SetTriggerParameters<ViolationNotif>(Trigger.ViolationNotif);
        CliCliTrigger           = fsm.SetTriggerParameters<CliCliNotif>(Trigger.CliCliNotif);
        FullStateTrigger        = fsm.SetTriggerParameters<FullStateNotif>(Trigger.FullStateNotif);
        ErrorTrigger            = fsm.SetTriggerParameters<ErrorResponse>(Trigger.ErrorResponse);
    }
}
