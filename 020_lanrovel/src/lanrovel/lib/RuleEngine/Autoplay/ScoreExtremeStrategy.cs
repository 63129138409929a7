/*
 * Picks a legal move whose score is the highest or lowest in the pool, choosing uniformly at
 * random among tied moves.
 */
using System;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.lib.RuleEngine.Autoplay
{
    internal static class ScoreExtremeStrategy
    {
        public static LegalMove? PickExtreme(LegalMoveSet legal, Random rng, bool highest)
        {
            var moves = legal.Moves;
            if (moves.Count == 0) return null;

            // Prefer primary actions; only when there are none is every move a candidate.
            var commits = new System.Collections.Generic.List<LegalMove>();
            foreach (var move in moves)
                if (move.Action is { Kind: AutoplayAction.ActionKind.PlayCard }) commits.Add(move);
            var pool = commits.Count > 0 ? commits : moves;

            // Starting from the opposite infinity lets the first score in the pool replace it.
            var extreme = highest ? double.NegativeInfinity : double.PositiveInfinity;
            foreach (var move in pool) if (highest ? move.Score > extreme : move.Score < extreme) extreme = move.Score;
            LegalMove? picked = null;
            var ties = 0;
            // The k-th tied move replaces the pick when rng.Next(k) returns 0, a 1-in-k chance, so
            // each tie is equally likely; with three ties the first is taken, the second replaces
            // it half the time and the third a third of the time.
            foreach (var move in pool)
                if (move.Score == extreme && rng.Next(++ties) == 0) picked = move;
            return picked;
        }
    }
}
