/*
 * Message types describing work for the game engine: accepting a player's payload for a turn,
 * performing an action, quitting, and redriving a pending intent. Each subclass carries its data
 * in public fields.
 */
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;

namespace lanrovel.lib.GameEngine;

internal abstract class GameEngineEvent
{
    /// <summary>
    /// Protected, so only subclasses construct events.
    /// </summary>
    protected GameEngineEvent()
    {
    }
}

internal sealed class AcceptPayloadEvent : GameEngineEvent
{
    public object Payload;
    public string PlayerUid;
    public int TurnIndex;
    public string TurnUid;

    public AcceptPayloadEvent(object payload, string playerUid, int turnIndex, string turnUid)
    {
        Payload = payload;
        PlayerUid = playerUid;
        TurnIndex = turnIndex;
        TurnUid = turnUid;
    }
}

internal sealed class DoActionEvent : GameEngineEvent
{
    public int TurnIndex;
    public GameActionDTO GameAction;
    /// <summary>
    /// A caller awaiting ResponseTcs.Task resumes only once the handler sets a result, exception or
    /// cancellation on it.
    /// </summary>
    public TaskCompletionSource<SendPlayResponse> ResponseTcs;

    public DoActionEvent(int turnIndex, GameActionDTO gameAction, TaskCompletionSource<SendPlayResponse> responseTcs)
    {
        TurnIndex = turnIndex;
        GameAction = gameAction;
        ResponseTcs = responseTcs;
    }
}

internal sealed class QuitGameEvent : GameEngineEvent
{
    public QuitGameEvent()
    {
    }
}

internal sealed class RedrivePendingIntentEvent : GameEngineEvent
{
    public string Payload;
    public string Author;

    public RedrivePendingIntentEvent(string payload, string author)
    {
        Payload = payload;
        Author = author;
    }
}
