using lanrovel.plugins.models;

namespace lanrovel.plugins.ruleengine;

// A rule's countdown.
//
// A rule may name a timer: a clock that, when it finishes, runs one of the
// plugin's own functions. The plugin does the deciding - which of its functions
// to run, with which arguments - because the engine knows nothing about a
// ruleset's vocabulary; RuleEngine only builds the command.

/// <summary>The command a seat's timer runs when it finishes, naming the plugin's own function and arguments.</summary>
public static class TurnTimers
{
    /// <summary>
    /// The Context a timer's command travels under.
    /// </summary>
    public const string Context = "TIMER";

    /// <summary>
    /// The server command that finishes a seat's timer: a call to the function the
    /// plugin named, with the arguments it wrote, stamped with the given user id and
    /// command guid.
    /// </summary>
    public static ManipulationCommand Command(TurnTimer timer, string userId, string commandGuid)
    {
        // Null user id and command guid are allowed and become empty strings, but a null timer is
        // refused.
        ArgumentNullException.ThrowIfNull(timer);
        var parameters = new ActionParameters();
        // Arguments are copied one by one into the parameters, so a later duplicate name
        // overwrites an earlier one.
        foreach (var (name, value) in timer.Args)
            parameters.Args[name] = value;
        return new ManipulationCommand
        {
            FunctionUID = timer.Run,
            Context = Context,
            Parameters = parameters,
            UserID = userId ?? "",
            CommandGuid = commandGuid ?? ""
        };
    }
}

/// <summary>One rule's countdown for one seat, as the rules last said it.</summary>
public sealed class TurnTimer
{
    public TurnTimer(string plugin, string key, string run, IReadOnlyDictionary<string, string> args, int seconds, int seat, DateTime? startedAt)
    {
        Plugin = plugin;
        Key = key;
        Run = run;
        // Args is held as given and read when Command runs, not copied here.
        Args = args;
        // Seconds is stored as given; zero ends the timer at its start.
        Seconds = seconds;
        Seat = seat;
        // A null start means the timer's length is known but its deadline is not.
        StartedAt = startedAt;
    }

    /// <summary>The plugin that named the timer.</summary>
    public string Plugin { get; }

    /// <summary>The timer's key within that plugin.</summary>
    public string Key { get; }

    /// <summary>The function to run when the timer finishes.</summary>
    public string Run { get; }

    /// <summary>The arguments the function is run with.</summary>
    public IReadOnlyDictionary<string, string> Args { get; }

    /// <summary>Seconds allowed from the start.</summary>
    public int Seconds { get; }

    /// <summary>The seat the timer belongs to.</summary>
    public int Seat { get; }

    /// <summary>When the rules said the timer began, or <c>null</c> when the rules named only its length.</summary>
    public DateTime? StartedAt { get; }

    /// <summary>
    /// When the timer ends, or <c>null</c> while it has no start.
    /// </summary>
    public DateTime? EndsAt => StartedAt?.AddSeconds(Seconds);
}
