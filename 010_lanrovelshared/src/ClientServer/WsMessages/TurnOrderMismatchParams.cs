/*
 * Converts the details of a turn-order mismatch error to and from an error parameter map, with
 * Code naming the error.
 */
using System.Collections.Generic;

namespace lanrovel.shared.ClientServer.WsMessages;

public sealed class TurnOrderMismatchParams
{
    public const string Code = "TurnOrderMismatch";

    public int ExpectedTurnIndex { get; }
    public int TurnIndex { get; }
    public string PlayerUid { get; }
    public bool IsComplete { get; }

    public TurnOrderMismatchParams(int expectedTurnIndex, int turnIndex, string playerUid)
    {
        ExpectedTurnIndex = expectedTurnIndex;
        TurnIndex = turnIndex;
        PlayerUid = playerUid;
        // Needs a non-null playerUid. The result is complete when both indexes are zero or more
        // and the uid is non-empty.
        IsComplete = expectedTurnIndex >= 0 && turnIndex >= 0 && playerUid.Length > 0;
    }

    public Dictionary<string, object> ToParams()
    {
        return new Dictionary<string, object>
        {
            { "turn_index", TurnIndex },
            { "expected_turn_index", ExpectedTurnIndex },
            { "player_uid", PlayerUid }
        };
    }

    public static TurnOrderMismatchParams Parse(IReadOnlyDictionary<string, object> errorParams)
    {
        // A missing or non-string player_uid becomes "", which makes the result incomplete.
        var playerUid = errorParams.TryGetValue("player_uid", out var raw) && raw is string text ? text : "";
        return new TurnOrderMismatchParams(
            ReadIndex(errorParams, "expected_turn_index"),
            ReadIndex(errorParams, "turn_index"),
            playerUid);
    }

    // Returns -1 when the key is missing, not an integer, negative or out of int range.
    private static int ReadIndex(IReadOnlyDictionary<string, object> errorParams, string key)
    {
        if (!errorParams.TryGetValue(key, out var value)) return -1;

        // Accepts int and long: a long 5 gives 5, but -2, a long above int.MaxValue, or a double
        // 5.0 all give -1.
        return value switch
        {
            int intValue when intValue >= 0 => intValue,
            long longValue when longValue >= 0 && longValue <= int.MaxValue => (int)longValue,
            _ => -1
        };
    }
}
