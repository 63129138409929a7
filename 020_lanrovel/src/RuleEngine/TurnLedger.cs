using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;


/// <summary>
/// The session's turn/move history. Plugins and the reset path read the turns; the
/// ledger owns the authoritative list.
/// </summary>
internal sealed class TurnLedger
{
    private readonly List<Rule_Engine_GameTurn> _turns = new();

    public int Count { get { return _turns.Count; } }
    public Rule_Engine_GameTurn this[int i] { get { return _turns[i]; } }
    public List<Rule_Engine_GameTurn> Snapshot()
    {
        return _turns.ToList();
    }

    /// <summary>
    /// Index of the first ledger entry belonging to the CURRENT game. Everything before it is
    /// a prior game's tail. Only ever advanced.
    /// </summary>
    public int GameStart { get; private set; }
    /// <summary>
    /// A lower index is ignored so the start of the current game can never move back into an
    /// earlier one.
    /// </summary>
    public void MarkGameStart(int index) { if (index > GameStart) GameStart = index; }
    public List<Rule_Engine_GameTurn> GameSnapshot()
    {
        return _turns.Skip(GameStart).ToList();
    }

    public List<Rule_Engine_GameTurn> TailFrom(int index)
    {
        return _turns.Skip(index).ToList();
    }

    /// <summary>
    /// PATH 1 — reconciliation of a displaced in-flight tail. Replaces the suffix from
    /// <paramref name="fromIndex"/> with the <paramref name="adopted"/> server turns, then re-indexes
    /// the not-yet-judged records of <paramref name="inFlightTail"/> after them. No state is executed
    /// here.
    /// </summary>
    public void AdoptServerOrder(int fromIndex, List<Rule_Engine_GameTurn> adopted, List<Rule_Engine_GameTurn> inFlightTail)
    {
        // Everything from fromIndex on is dropped, including the uncommitted marker's entry if it
        // sits there; the marker then follows that entry into the re-indexed tail, or is cleared.
        Rule_Engine_GameTurn? pending = null;
        if (_uncommittedFrom >= fromIndex) { pending = Uncommitted; _uncommittedFrom = -1; }
        _turns.RemoveRange(fromIndex, _turns.Count - fromIndex);
        _turns.AddRange(adopted);
        foreach (var orphan in inFlightTail)
        {
            if (pending != null && ReferenceEquals(orphan, pending)) _uncommittedFrom = _turns.Count;
            _turns.Add(new Rule_Engine_GameTurn(_turns.Count, orphan.TurnId, orphan.Payload, orphan.Author, orphan.Timestamp));
        }
    }

    /// <summary>
    /// Records a locally-applied submission as the tail, still unjudged (empty TurnId).
    /// </summary>
    public Rule_Engine_GameTurn AppendOwnRecord(string payload, string authorUid)
    {
        var turn = new Rule_Engine_GameTurn(_turns.Count, "", payload, authorUid, null);
        _turns.Add(turn);
        return turn;
    }

    public void Append(Rule_Engine_GameTurn turn)
    {
        _turns.Add(turn);
    }

    /// <summary>
    /// Appends a command as UNCOMMITTED: the confirm commits it (<see cref="CommitUncommitted"/>),
    /// a reject removes it via <see cref="RollBackUncommitted"/>. Only one command is uncommitted
    /// at a time.
    /// </summary>
    public void AppendUncommitted(Rule_Engine_GameTurn turn)
    {
        _turns.Add(turn);
        // Overwrites any earlier marker, so only the newest uncommitted command can be rolled
        // back.
        _uncommittedFrom = _turns.Count - 1;
    }

    public void CommitUncommitted()
    {
        _uncommittedFrom = -1;
    }

    /// <summary>Reject path: remove the uncommitted command (and, only if it somehow still
    /// trails, any appends stacked after it — never the committed prefix).</summary>
    public int RollBackUncommitted()
    {
        var from = _uncommittedFrom;
        _uncommittedFrom = -1;
        // A marker that is missing or past the end, e.g. after a truncation, removes nothing.
        if (from < 0 || from >= _turns.Count) return 0;
        var removed = _turns.Count - from;
        _turns.RemoveRange(from, removed);
        return removed;
    }

    public Rule_Engine_GameTurn? Uncommitted
    {
        get { return (_uncommittedFrom < 0 || _uncommittedFrom >= _turns.Count) ? null : _turns[_uncommittedFrom]; }
    }

    /// <summary>Ledger index of the uncommitted command, -1 if none.</summary>
    public int UncommittedIndex { get { return _uncommittedFrom; } }

    /// <summary>
    /// Replaces the ledger record at <paramref name="index"/> in place with the server's turn.
    /// </summary>
    public void ReplaceAt(int index, Rule_Engine_GameTurn serverTurn)
    {
        _turns[index] = serverTurn;
    }

    public bool Remove(Rule_Engine_GameTurn turn)
    {
        return _turns.Remove(turn);
    }

    /// <summary>
    /// True when the newest, still unjudged (empty TurnId) ledger entries include one of OUR OWN
    /// locally-recorded turns for exactly this payload. Used to drop the server's echo of our own
    /// command instead of replaying it.
    /// </summary>
    public bool HasInFlightOwnRecord(string payload, string myUid)
    {
        for (int i = _turns.Count - 1; i >= 0; i--)
        {
            // Only the unbroken run of unjudged entries at the end is searched; the first judged
            // entry ends it.
            if (!string.IsNullOrEmpty(_turns[i].TurnId)) break; // reached judged history
            // Another author's entry also ends the search, so an own record sitting behind a
            // foreign in-flight entry is not found.
            if (_turns[i].Author != myUid) break;
            if (_turns[i].Payload == payload) return true;
        }
        return false;
    }

    /// <summary>
    /// True when an OWN record for exactly this payload is still in the ledger at all —
    /// in flight OR already judged.
    /// </summary>
    public bool ContainsOwnPayload(string payload, string myUid)
    {
        for (int i = _turns.Count - 1; i >= 0; i--)
        {
            if (_turns[i].Author == myUid && _turns[i].Payload == payload) return true;
        }
        return false;
    }

    /// <summary>
    /// Count of PLAYER moves (MoveType 7) for the CURRENT game only — history before
    /// GameStart is not counted.
    /// </summary>
    public int PlayerMoveCount()
    {
        int n = 0;
        for (int i = GameStart; i < _turns.Count; i++)
            if (_turns[i].Payload != null && _turns[i].Payload.Contains("\"MoveType\":7")) n++;
        return n;
    }

    private int _uncommittedFrom = -1;

    // Set when a history mismatch is detected. Never auto-cleared by MarkDiverged's readers:
    // only ConsumeDivergence or Reset clears it.
    private bool _historyDiverged;
    public void MarkDiverged() => _historyDiverged = true;
    public bool IsDiverged => _historyDiverged;
    public bool ConsumeDivergence()
    {
        var d = _historyDiverged;
        _historyDiverged = false;
        return d;
    }
    public void Reset()
    {
        // Reset also clears the divergence flag, the uncommitted marker and the game start, so a
        // new session starts from index 0.
        _turns.Clear();
        _historyDiverged = false;
        _uncommittedFrom = -1;
        GameStart = 0;
    }
}
