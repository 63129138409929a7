/*
 * Holds SendPlayResponse, the immutable outcome of a play submission, and the delegates for a
 * streamed response's cancellation, text chunks and end.
 */
namespace lanrovel.shared.BGUI;

/// <summary>Outcome returned by SendPlayAsync.
/// RefusedByClient marks a refusal where the frame was never sent.</summary>
public sealed class SendPlayResponse
{
    public readonly bool IsValid;
    public readonly string  PlayerUid;
    public readonly int     TurnIndex;
    public readonly string  TurnUid;
    public readonly int     ExpectedTurnIndex;
    public readonly bool    RefusedByClient;
    /// <summary>
    /// The constructor's localRefusal parameter becomes RefusedByClient and defaults to false, so
    /// only callers that pass true mark a refusal.
    /// </summary>
    public SendPlayResponse(bool isValid, string playerUid,
        int turnIndex, string turnUid, int expectedTurnIndex,
        bool localRefusal = false)
    { IsValid = isValid; PlayerUid = playerUid; TurnIndex = turnIndex;
      TurnUid = turnUid; ExpectedTurnIndex = expectedTurnIndex;
      RefusedByClient = localRefusal; }
}

public delegate void ResponseCancelledHandler();

public delegate void ResponseChunkHandler(string chunk);

public delegate void ResponseEndedHandler();
