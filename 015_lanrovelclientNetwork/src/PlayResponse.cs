namespace lanrovel.client.Network;

/// <summary>
/// Distinguishes a server-accepted play from one rejected for being out of turn order. Returned by
/// <see cref="ISendMessage.Play"/> to consumer code. Each concrete shape carries the fields its branch needs.
/// </summary>
public abstract class PlayResponse
{
    /// <summary>True for ValidPlayResponse; false for every other kind.</summary>
    public readonly bool IsValid;
    /// <summary>For ValidPlayResponse: the payload echoed by the server. For RejectedPlayResponse: the client's own payload.</summary>
    public readonly object? Payload;
    /// <summary>For ValidPlayResponse: the recorded turn index. For RejectedPlayResponse: the client's turnIndex that the server rejected.</summary>
    public readonly int TurnIndex;
    /// <summary>For ValidPlayResponse: server-assigned turn UID. For RejectedPlayResponse: the Guid of the error response.</summary>
    public readonly string TurnUid;
    /// <summary>For ValidPlayResponse: the mover. For RejectedPlayResponse: the player uid reported in the error's parameters.</summary>
    public readonly string PlayerUid;

    /// <summary>
    /// Internal, so the only subclasses are ValidPlayResponse and RejectedPlayResponse; callers can
    /// switch on those two shapes or test IsValid.
    /// </summary>
    internal PlayResponse(bool isValid, object? payload, int turnIndex, string turnUid, string playerUid)
    {
        IsValid = isValid;
        Payload = payload;
        TurnIndex = turnIndex;
        TurnUid = turnUid;
        PlayerUid = playerUid;
    }
}

/// <summary>Server accepted the play.</summary>
public sealed class ValidPlayResponse : PlayResponse
{
    public ValidPlayResponse(object? payload, int turnIndex, string turnUid, string playerUid)
        : base(true, payload, turnIndex, turnUid, playerUid)
    {
    }
}

/// <summary>Server rejected the play because the requested turn index did not match the expected one.</summary>
public sealed class RejectedPlayResponse : PlayResponse
{
    /// <summary>
    /// Turn index the server expected. When the mismatch parameters are malformed, this holds
    /// whatever TurnOrderMismatchParams falls back to, and the caller should resync rather than
    /// retry with it.
    /// </summary>
    public readonly int ExpectedTurnIndex;

    public RejectedPlayResponse(object? payload, int turnIndex, string turnUid, string playerUid, int expectedTurnIndex)
        : base(false, payload, turnIndex, turnUid, playerUid)
    {
        ExpectedTurnIndex = expectedTurnIndex;
    }
}
