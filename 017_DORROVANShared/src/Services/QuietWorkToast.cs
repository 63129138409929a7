namespace DORROVAN.Shared.Services;

/// <summary>Host action from a <see cref="QuietWorkToastState.Sync"/> or grace outcome.</summary>
public enum QuietToastCommand
{
    /// <summary>
    /// No action; returned when state already matches or nothing was armed or shown.
    /// </summary>
    None,
    /// <summary>Start the grace countdown (show nothing yet).</summary>
    ArmGrace,
    /// <summary>Grace fired while work is still running — render the quiet beam.</summary>
    Show,
    /// <summary>Beam was showing; clear it.</summary>
    Dismiss,
    /// <summary>Grace was still pending; cancel it without ever showing.</summary>
    Disarm,
}

/// <summary>
/// Debounce state for quiet working beam. The bottom status beam is immediate
/// feedback; this toast watches the same <see cref="ThumbnailProgressState.IsQuiet"/>
/// sync and only surfaces after work has been quiet for a grace window, so a
/// single small card does not flash-and-vanish.
/// </summary>
public sealed class QuietWorkToastState
{
    /// <summary>True while the grace countdown is pending (quiet not yet confirmed).</summary>
    public bool IsArmed { get; private set; }

    /// <summary>True once grace elapsed and the quiet beam should render.</summary>
    public bool IsShown { get; private set; }

    /// <summary>
    /// Called on every progress sync. Pass whether any work is active and whether that work
    /// is quiet (deferred persist only, not in-flight renders). The host owns arm/cancel of
    /// its grace timer from the returned command.
    /// </summary>
    public QuietToastCommand Sync(bool active, bool quiet)
    {
        if (active && quiet)
        {
            // Repeated quiet syncs must not re-arm, or the host would restart its timer and the
            // grace window would never elapse.
            if (IsShown || IsArmed)
            {
                return QuietToastCommand.None;
            }

            IsArmed = true;
            return QuietToastCommand.ArmGrace;
        }

        // Any non-quiet or inactive sync ends the toast, so noisy work or idle both clear it.
        return End();
    }

    /// <summary>Grace timer elapsed. Returns true, marking the toast shown, only if still armed.</summary>
    public bool GraceElapsed()
    {
        // A timer that fires after Disarm or Dismiss is ignored, so a late callback cannot show a
        // stale toast.
        if (!IsArmed)
        {
            return false;
        }

        IsArmed = false;
        IsShown = true;
        return true;
    }

    /// <summary>User dismissed (toast close). Cancels grace or clears a shown toast.</summary>
    public QuietToastCommand Close() => End();

    private QuietToastCommand End()
    {
        // Shown wins over armed; both flags are cleared so the next quiet sync starts a fresh
        // grace.
        if (IsShown)
        {
            IsShown = false;
            IsArmed = false;
            return QuietToastCommand.Dismiss;
        }

        if (IsArmed)
        {
            IsArmed = false;
            return QuietToastCommand.Disarm;
        }

        return QuietToastCommand.None;
    }
}
