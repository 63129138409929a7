/*
 * Read-side contracts for a game's resolved turns, violations and scores. Turns are get-only,
 * while violations and scores can be set. Turns and violations both carry TurnIndex and PlayerUid.
 * Scores pair a podium place and a numeric score with optional extra data.
 */
using System.Collections.Generic;

namespace lanrovel.shared.ClientServer.Models;

/// <summary>
/// View over a game's resolved state.
/// </summary>
public interface IGameState
{
	List<IGameTurn> Turns { get; set; }
	List<IGameViolation> Violations { get; set; }
	List<IGameScore> Scores { get; set; }
}

public interface IGameTurn
{
	string Type { get; }
	int TurnIndex { get; }
	string PlayerUid { get; }
	/// <summary>
	/// The turn payload is an untyped object, while a violation's payload is an optional string.
	/// </summary>
	object Payload { get; }
	long Timestamp { get; }
}

public interface IGameViolation
{
	int TurnIndex { get; set; }
	string PlayerUid { get; set; }
	string? Payload { get; set; }
	long Timestamp { get; set; }
}

public interface IGameScore
{
	string PlayerUid { get; set; }
	int Podium { get; set; }
	int NumericScore { get; set; }
	string? ScoreData { get; set; }
}
