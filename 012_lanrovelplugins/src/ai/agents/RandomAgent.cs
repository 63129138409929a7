/*
 * Picks a uniformly random legal move each turn and throws when the state has none.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace lanrovel.plugins.ai.agents;

public sealed class RandomAgent<TMove> : IAgent<TMove>
{
    private readonly Random _rng;

    public RandomAgent(Random? rng = null)
    {
        // Passing a seeded Random makes the choices repeatable.
        _rng = rng ?? new Random();
    }

    /// <summary>
    /// The name is fixed, so every instance reports the same name.
    /// </summary>
    public string Name => "Random";

    public TMove ChooseMove(IGameState<TMove> state, CancellationToken ct = default)
    {
        IReadOnlyList<TMove> moves = state.GetLegalMoves();
        if (moves.Count == 0)
        {
            throw new InvalidOperationException("RandomAgent: no legal moves to choose from.");
        }

        return moves[_rng.Next(moves.Count)];
    }
}
