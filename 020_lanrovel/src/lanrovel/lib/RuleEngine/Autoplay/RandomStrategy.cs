/*
 * Chooses one legal move uniformly with the supplied Random, so a seeded Random repeats the same
 * picks; returns null when none exist.
 */
using System;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.lib.RuleEngine.Autoplay;

internal sealed class RandomStrategy : IAutoplayStrategy
{
  public string Name => "random";

  public LegalMove? Pick(LegalMoveSet legal, BoardContextForMove ctx, int seat, Random rng, MoveBudget budget)
  {
    if (legal.Moves.Count == 0) return null;
    return legal.Moves[rng.Next(legal.Moves.Count)];
  }
}
