/*
 * Weakens an agent by swapping a share of its decisions for a uniformly random legal move, so one
 * inner agent can be played at several strengths.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace lanrovel.plugins.ai.agents;

/// <summary>
/// Wraps another agent and plays a random legal move instead in the given percentage of turns.
/// </summary>
public sealed class DifficultyAgent<TMove> : IAgent<TMove>
{
    private readonly IAgent<TMove> _inner;
    private readonly int _mistakePercent;
    private readonly Random _rng;

    public DifficultyAgent(IAgent<TMove> inner, int mistakePercent, Random? rng = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // Clamping means 0 always defers to the inner agent and 100 always plays randomly; for
        // example, 150 becomes 100.
        _mistakePercent = Math.Clamp(mistakePercent, 0, 100);
        _rng = rng ?? new Random();
        Name = $"{_inner.Name}@{_mistakePercent}%mistake";
    }

    public string Name { get; }

    public TMove ChooseMove(IGameState<TMove> state, CancellationToken ct = default)
    {
        // Next(100) yields 0 to 99, so with 30 the inner agent handles draws 30 to 99, which is
        // 70% of turns.
        if (_rng.Next(100) >= _mistakePercent)
        {
            return _inner.ChooseMove(state, ct);
        }

        IReadOnlyList<TMove> moves = state.GetLegalMoves();
        if (moves.Count == 0)
        {
            throw new InvalidOperationException("DifficultyAgent: no legal moves to choose from.");
        }

        return moves[_rng.Next(moves.Count)];
    }
}
