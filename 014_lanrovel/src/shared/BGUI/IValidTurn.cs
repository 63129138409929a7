/*
 * Read-only view of one turn: its untyped payload, index, player, turn uid, type and optional
 * timestamp.
 */
namespace lanrovel.shared.BGUI;

public interface IValidTurn
{
    object  Payload         { get; }
    int     TurnIndex       { get; }
    string  PlayerUid       { get; }
    string  TurnUid         { get; }
    string  Type            { get; }
    DateTime? Timestamp     { get; }
}
