/*
 * Keeps a game's turn log, rule violations and scores as concrete lists, and also exposes them as
 * interface lists through explicit IGameState members. The interface getters build a new list on
 * each call, so adding to a returned list leaves the state unchanged. The setters keep only
 * elements of the concrete types. Clone copies every non-null entry into new objects, so the
 * copy's lists can be edited without touching the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

public class GameState : IGameState
{
    [JsonProperty(Order = 1)] public int V { get; set; } = 1;
    [JsonProperty(Order = 2)] public List<GameTurn> Turns { get; set; } = new();
    [JsonProperty(Order = 3)] public List<GameViolation> Violations { get; set; } = new();
    [JsonProperty(Order = 4)] public List<GameScore> Scores { get; set; } = new();

    List<IGameTurn> IGameState.Turns
    {
        get => Turns.Cast<IGameTurn>().ToList();
        // OfType drops nulls and any IGameTurn that is not a GameTurn, so assigning a list of
        // other implementations leaves Turns empty.
        set => Turns = value.OfType<GameTurn>().ToList();
    }

    List<IGameViolation> IGameState.Violations
    {
        get => Violations.Cast<IGameViolation>().ToList();
        set => Violations = value.OfType<GameViolation>().ToList();
    }

    List<IGameScore> IGameState.Scores
    {
        get => Scores.Cast<IGameScore>().ToList();
        set => Scores = value.OfType<GameScore>().ToList();
    }

    public void AddTurn(GameTurn turn)
    {
        if (turn != null) Turns.Add(turn);
    }

    public void AddViolation(GameViolation violation)
    {
        if (violation != null) Violations.Add(violation);
    }

    public void AddScore(GameScore score)
    {
        if (score != null) Scores.Add(score);
    }

    public void SetScores(List<GameScore> scores)
    {
        // Clearing first makes this a replace rather than an append; AddScore skips null entries
        // in the argument.
        Scores.Clear();
        scores.ForEach(s => AddScore(s));
    }

    public GameState Clone()
    {
        var cloned = new GameState { V = V };
        foreach (var turn in Turns)
        {
            // Turn payloads are copied by reference, so a mutable payload object is shared between
            // the clone and the source.
            if (turn != null)
                cloned.AddTurn(new GameTurn
                {
                    Type = turn.Type,
                    TurnIndex = turn.TurnIndex,
                    PlayerUid = turn.PlayerUid,
                    Payload = turn.Payload,
                    Timestamp = turn.Timestamp
                });
        }

        foreach (var violation in Violations)
        {
            if (violation != null)
                cloned.AddViolation(new GameViolation
                {
                    TurnIndex = violation.TurnIndex,
                    PlayerUid = violation.PlayerUid,
                    Payload = violation.Payload,
                    Timestamp = violation.Timestamp
                });
        }

        foreach (var score in Scores)
        {
            if (score != null)
                cloned.AddScore(new GameScore
                {
                    PlayerUid = score.PlayerUid,
                    Podium = score.Podium,
                    NumericScore = score.NumericScore,
                    ScoreData = score.ScoreData,
                });
        }

        return cloned;
    }

    public int GetExpectedTurnIndex()
    {
        // Turns are counted, not indexed: with three recorded turns this returns 3.
        return Turns.Count;
    }

    public GameScore GetPlayerScore(string playerUid)
    {
        // Null when no score has this player uid.
        return Scores.FirstOrDefault(s => s.PlayerUid == playerUid);
    }
}
