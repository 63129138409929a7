/*
 * Holds the parameter key strings attached to errors about turns, inputs and players.
 */
namespace lanrovel.shared.ClientServer.WsMessages;

public static class ErrorParamNames
{
	public const string TurnIndex = "turn_index";
	public const string ExpectedTurnIndex = "expected_turn_index";
	public const string InputName = "input_name";
	public const string PlayerUid = "player_uid";
}
