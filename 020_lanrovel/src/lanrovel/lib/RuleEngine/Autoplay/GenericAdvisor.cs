using System;
using System.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using Newtonsoft.Json.Linq;

namespace lanrovel.lib.RuleEngine.Autoplay
{
    /// <summary>
    /// Autoplay advice: a strategy picks from the legal moves an <see cref="ILegalMoves"/> reports.
    /// </summary>
    internal static class GenericAdvisor
    {
        // ── Autoplay: ask a strategy for a move.

        public static lanrovel.plugins.interfaces.AutoplayAction Choose(
            lanrovel.plugins.interfaces.ILegalMoves legalMoves,
            IAutoplayStrategy strategy,
            BoardContextForMove context,
            int playerSite,
            System.Random rng,
            MoveBudget budget)
        {
            // The strategy sees the same budget the move list was built under, so its search stays
            // within the same limits.
            var set = legalMoves.GetLegalMoves(context, playerSite, budget);
            // A strategy may return null when nothing fits; the caller then gets a null action
            // rather than an exception.
            return strategy.Pick(set, context, playerSite, rng, budget)?.Action;
        }

        /// <summary>A Random seeded per (game seed, turn, seat) for reproducible runs.
        /// The seed is masked to <c>int.MaxValue</c> so it is never negative.</summary>
        public static System.Random DeterministicRng(int gameSeed, int turnIndex, int playerSite) =>
            new System.Random(unchecked((((((-2128831035 ^ gameSeed) * 16777619) ^ turnIndex) * 16777619) ^ playerSite) * 16777619) & 0x7FFFFFFF);
    }
}
