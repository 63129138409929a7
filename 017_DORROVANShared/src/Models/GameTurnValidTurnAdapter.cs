using System;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Models;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Maps a canonical <see cref="GameTurn"/> to BGUI's minimal <see cref="IValidTurn"/> for replay timelines.
/// Positional identity only — does not consult server valid/invalid outcome.
/// </summary>
public class GameTurnValidTurnAdapter : IValidTurn
{
    private readonly GameTurn _turn;

    public GameTurnValidTurnAdapter(GameTurn turn)
    {
        _turn = turn;
    }

    /// <summary>
    /// Each member reads the wrapped turn on every access; nothing is copied at construction.
    /// </summary>
    public object Payload => _turn.Payload;

    public int TurnIndex => _turn.TurnIndex;

    public string PlayerUid => _turn.PlayerUid;

    /// <summary>
    /// Synthetic anchor only — replay timeline uses TurnIndex, not this id.
    /// </summary>
    public string TurnUid => $"replay-{_turn.TurnIndex}";

    public string Type => _turn.Type;

    /// <summary>
    /// A zero or negative timestamp maps to null; otherwise it is read as Unix milliseconds in UTC.
    /// </summary>
    public DateTime? Timestamp
        => _turn.Timestamp > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(_turn.Timestamp).UtcDateTime
            : (DateTime?)null;
}
