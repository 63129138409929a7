/*
 * Runs one game by asking the agent at the current player's seat for a move and applying it, until
 * the game ends or the ply limit is reached. It then scores the final position and names a unique
 * top scorer as the winner. The given initial state is mutated in place, and every applied move is
 * recorded in order in History.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace lanrovel.plugins.ai.testing;

public sealed class MatchResult<TMove>
{
    /// <summary>Seat of the winner, or -1 for a draw.</summary>
    public int Winner { get; init; } = -1;

    public bool IsDraw => Winner < 0;

    public double[] FinalScores { get; init; } = Array.Empty<double>();

    public IReadOnlyList<TMove> History { get; init; } = Array.Empty<TMove>();
}

/// <summary>
/// Plays one game between agents, one agent per seat.
/// </summary>
public static class Match<TMove>
{
    public static MatchResult<TMove> Play(IGameState<TMove> initial, IReadOnlyList<IAgent<TMove>> agents,
                                          int maxPlies = 10000, CancellationToken ct = default)
    {
        // Extra agents are accepted, because seats are indexed by CurrentPlayer.
        if (agents.Count < initial.NumPlayers)
        {
            throw new ArgumentException($"Need at least {initial.NumPlayers} agents, got {agents.Count}.", nameof(agents));
        }

        IGameState<TMove> state = initial;
        List<TMove> history = new();

        for (int ply = 0; ply < maxPlies && !state.IsTerminal; ply++)
        {
            ct.ThrowIfCancellationRequested();
            TMove move = agents[state.CurrentPlayer].ChooseMove(state, ct);
            state.ApplyMove(move);
            history.Add(move);
        }

        // If maxPlies runs out first, the unfinished position is scored as if it were final.
        double[] scores = state.Evaluate();
        return new MatchResult<TMove>
        {
            Winner = WinnerOf(scores),
            FinalScores = scores,
            History = history,
        };
    }

    // The seat with the highest score, or -1 when the highest score is shared.
    private static int WinnerOf(double[] scores)
    {
        // For example, [3, 5, 5] ends tied and gives a draw, while [5, 5, 7] clears the tie at 7
        // and gives seat 2.
        int best = 0;
        bool tied = false;
        for (int i = 1; i < scores.Length; i++)
        {
            if (scores[i] > scores[best])
            {
                best = i;
                tied = false;
            }
            else if (scores[i] == scores[best])
            {
                tied = true;
            }
        }

        return tied ? -1 : best;
    }
}
