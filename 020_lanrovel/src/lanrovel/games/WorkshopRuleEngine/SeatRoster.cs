using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;


/// <summary>
/// The seated-participant roster and this engine's own identity over it. Owns who is playing
/// (uids, seats, target player count) and which of those is us — i.e. all seating math, with
/// no game state involved.
/// </summary>
internal sealed class SeatRoster
{
    private List<Rule_Engine_Player> _players = [];

    /// <summary>This engine's own player uid ("invalid-uid" sentinel until identity is recorded).</summary>
    public string MyUid { get; private set; } = "invalid-uid";

    /// <summary>This engine's seat; -1 until <see cref="TryResolveMySeat"/> succeeds.</summary>
    public int MySeat { get; private set; } = -1;

    /// <summary>
    /// Counts the recorded participants, which may differ from TargetPlayerCount.
    /// </summary>
    public int PlayerCount => _players.Count;
    public int TargetPlayerCount { get; private set; } = 1;

    /// <summary>Record the seated participants, this engine's identity, and the target player count.</summary>
    public void Record(string myUid, List<Rule_Engine_Player> players, int targetPlayerCount)
    {
        MyUid = myUid;
        _players = players;
        TargetPlayerCount = targetPlayerCount;
    }

    /// <summary>Replace the participant list alone (identity and target count unchanged).</summary>
    public void Update(List<Rule_Engine_Player> players)
    {
        _players = players;
    }

    /// <summary>
    /// Resolves this engine's seat from its uid against the recorded participant list. Returns false
    /// while this engine's uid is not among the participants; MySeat is then left unchanged.
    /// </summary>
    public bool TryResolveMySeat()
    {
        // The first participant with this uid wins if a uid appears twice.
        var me = _players.FirstOrDefault(p => p.PlayerUid == MyUid);
        if (me == null) return false;

        MySeat = me.PlayerIndex;
        return true;
    }

    /// <summary>Maps a player uid to a 1-based seat number; 0 when the uid is unknown.</summary>
    public int GetSeat(string? playerUid)
    {
        if (string.IsNullOrEmpty(playerUid)) return 0;
        var ps = _players;
        if (ps == null || ps.Count == 0) return 0;
        var p = ps.FirstOrDefault(pl => pl.PlayerUid == playerUid);
        // A negative index is treated like an unknown uid.
        if (p == null || p.PlayerIndex < 0) return 0;

        // Indexes starting at 0 are shifted to 1-based; any other minimum is taken as already
        // 1-based, e.g. indexes 0,1 give seats 1,2 while 1,2 stay 1,2.
        var min = ps.Min(pl => pl.PlayerIndex);
        return min != 0 ? p.PlayerIndex : p.PlayerIndex + 1;
    }

    /// <summary>This engine's logging-tag name: Player-{index}, or empty when not seated.</summary>
    public string MyLoggingName()
    {
        // Uses the raw PlayerIndex, not the shifted seat from GetSeat.
        foreach (var p in _players)
            if (p.PlayerUid == MyUid)
                return $"Player-{p.PlayerIndex}";

        return "";
    }

}
