/*
 * Chooses a move by depth-limited negamax with alpha-beta pruning, applying and undoing each move
 * in place on one mutable state. Search handles the root and tracks the best move, while Negamax
 * recurses and returns only scores. Terminal positions are scored through the state's own
 * Evaluate, scaled by WinScore, and other leaves through Evaluator; both are scored from the view
 * of the player to move. NodesVisited is instance state that is reset at each Search call.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace lanrovel.plugins.ai.search;

/// <summary>
/// Depth-limited negamax search with alpha-beta pruning.
/// </summary>
public sealed class NegamaxSearch<TMove>
{
    /// <summary>
    /// Scales terminal scores so that a decided result outranks heuristic scores of ordinary size.
    /// </summary>
    private const double WinScore = 1e6;

    public IEvaluator<TMove>? Evaluator { get; set; }
    public IMoveOrderer<TMove>? MoveOrderer { get; set; }
    public long NodesVisited { get; private set; }

    /// <summary>Returns the best move for the player to move, with its score.</summary>
    public (TMove, double) Search(IGameState<TMove> state, int depth, CancellationToken ct = default)
    {
        if (depth < 1)
        {
            depth = 1;
        }

        NodesVisited = 0;
        IReadOnlyList<TMove> moves = state.GetLegalMoves();
        if (moves.Count == 0)
        {
            // With no legal moves the returned move is default, and only the score carries
            // meaning.
            return (default!, ScalarHeuristic(state));
        }

        IReadOnlyList<TMove> ordered = MoveOrderer?.Order(state, moves) ?? moves;
        double alpha = double.NegativeInfinity;
        double beta = double.PositiveInfinity;
        TMove bestMove = ordered[0];
        double bestScore = double.NegativeInfinity;

        foreach (TMove move in ordered)
        {
            ct.ThrowIfCancellationRequested();
            state.ApplyMove(move);
            // Negating and swapping the window turns the child's score, which is seen from the
            // opponent, into this player's score; for example, a child score of 3 becomes -3 here.
            double score = -Negamax(state, depth - 1, -beta, -alpha, ct);
            state.UndoMove(move);

            if (score > bestScore)
            {
                bestScore = score;
                bestMove = move;
            }

            if (score > alpha)
            {
                alpha = score;
            }
        }

        return (bestMove, bestScore);
    }

    private double Negamax(IGameState<TMove> state, int depth, double alpha, double beta, CancellationToken ct)
    {
        NodesVisited++;

        // This check comes before the depth check, so finished games score as wins or losses
        // rather than heuristically.
        if (state.IsTerminal)
        {
            return ScalarTerminal(state);
        }

        if (depth == 0)
        {
            return ScalarHeuristic(state);
        }

        IReadOnlyList<TMove> moves = state.GetLegalMoves();
        if (moves.Count == 0)
        {
            return ScalarHeuristic(state);
        }

        IReadOnlyList<TMove> ordered = MoveOrderer?.Order(state, moves) ?? moves;
        double best = double.NegativeInfinity;

        foreach (TMove move in ordered)
        {
            ct.ThrowIfCancellationRequested();
            state.ApplyMove(move);
            double score = -Negamax(state, depth - 1, -beta, -alpha, ct);
            state.UndoMove(move);

            if (score > best)
            {
                best = score;
            }

            if (best > alpha)
            {
                alpha = best;
            }

            // Cutoff: this line is already no better for the parent than an alternative it has, so
            // the remaining moves are skipped.
            if (alpha >= beta)
            {
                break;
            }
        }

        return best;
    }

    private static double ScalarTerminal(IGameState<TMove> state)
        => Perspective(state.Evaluate(), state.CurrentPlayer) * WinScore;

    private double ScalarHeuristic(IGameState<TMove> state)
    {
        if (state.IsTerminal)
        {
            return ScalarTerminal(state);
        }

        if (Evaluator == null)
        {
            throw new InvalidOperationException(
                "NegamaxSearch requires an Evaluator for depth-limited search of non-terminal positions.");
        }

        return Perspective(Evaluator.Evaluate(state), state.CurrentPlayer);
    }

    // The player's value minus the best value of any other player.
    private static double Perspective(double[] values, int player)
    {
        // For example, values [2, 7, 4] for player 0 give 2 - 7 = -5.
        double own = values[player];
        double bestOther = double.NegativeInfinity;
        for (int i = 0; i < values.Length; i++)
        {
            if (i != player && values[i] > bestOther)
            {
                bestOther = values[i];
            }
        }

        // With a single player there is no rival, so the rival value counts as 0 and the player's
        // own value is returned.
        if (double.IsNegativeInfinity(bestOther))
        {
            bestOther = 0;
        }

        return own - bestOther;
    }
}
