/*
 * Contracts for the game-tree AI: a mutable game state that lists, applies and undoes moves,
 * agents that pick a move, a per-player evaluator and a move orderer.
 */
using System.Collections.Generic;
using System.Threading;

namespace lanrovel.plugins.ai;

public interface IAgent<TMove>
{
    string Name { get; }
    TMove ChooseMove(IGameState<TMove> state, CancellationToken ct = default);
}

/// <summary>Scores a position: one value per player.</summary>
public interface IEvaluator<TMove>
{
    double[] Evaluate(IGameState<TMove> state);
}

public interface IGameState<TMove>
{
    bool IsTerminal { get; }
    int NumPlayers { get; }
    int CurrentPlayer { get; }

    IReadOnlyList<TMove> GetLegalMoves();
    void ApplyMove(TMove move);
    /// <summary>
    /// Must reverse ApplyMove exactly, since the search applies a move, recurses and undoes it on
    /// one shared state.
    /// </summary>
    void UndoMove(TMove move);
    IGameState<TMove> Clone();

    /// <summary>Scores of the position, one value per player.</summary>
    double[] Evaluate();
}

public interface IMoveOrderer<TMove>
{
    IReadOnlyList<TMove> Order(IGameState<TMove> state, IReadOnlyList<TMove> moves);
}
