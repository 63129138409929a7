using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

/// <summary>
/// Abstain is 0, so the default value of this enum means "no opinion".
/// </summary>
public enum CommutativityVote
{
    Abstain = 0,
    Commutative = 1,
    NonCommutative = 2,
}

/// <summary>
/// What to do with a turn the server rejected: resubmit it, drop it, or drop it and
/// run the given effects.
/// </summary>
public sealed class RejectionDecision
{
    /// <summary>
    /// These shared instances can be changed through their public setters, and such a change would
    /// affect every user.
    /// </summary>
    public static readonly RejectionDecision Resubmit = new() { Resolution = RejectionResolution.Resubmit };
    public static readonly RejectionDecision Drop = new() { Resolution = RejectionResolution.Drop };

    public RejectionResolution Resolution { get; set; }
    public AutoCompleteResult? Effects { get; set; }

    /// <summary>
    /// Only this path sets Effects; Resubmit and Drop leave it null.
    /// </summary>
    public static RejectionDecision DropWith(AutoCompleteResult effects)
        => new() { Resolution = RejectionResolution.DropWithEffects, Effects = effects };
}

public interface ITurnRejectionPolicy : IPlugin
{
    /// <summary>
    /// By default the plugin abstains, so it expresses no view on whether the two moves commute.
    /// </summary>
    CommutativityVote OnCommutativityCheck(MoveBase displacedOwnMove, MoveBase interceptingMove)
        => CommutativityVote.Abstain;

    /// <summary>
    /// By default a rejected move is sent again after the resync.
    /// </summary>
    RejectionDecision OnAfterResync(MoveBase rejectedMove)
        => RejectionDecision.Resubmit;
}
