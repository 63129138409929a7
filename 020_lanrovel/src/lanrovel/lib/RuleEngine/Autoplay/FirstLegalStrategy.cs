/*
 * Picks the first move in the legal set's order, or null when there are none; context, seat,
 * random source and budget are ignored.
 */
using System;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.lib.RuleEngine.Autoplay;

internal sealed class FirstLegalStrategy : IAutoplayStrategy
{
  public string Name => "first";

  public LegalMove? Pick(LegalMoveSet legal, BoardContextForMove ctx, int seat, Random rng, MoveBudget budget)
  {
    if (legal.Moves.Count == 0) return null;
    return legal.Moves[0];
  }
}
