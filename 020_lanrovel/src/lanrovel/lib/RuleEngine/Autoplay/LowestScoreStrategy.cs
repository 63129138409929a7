/*
 * Delegates to ScoreExtremeStrategy.PickExtreme with highest set to false, passing only the legal
 * moves and the random source.
 */
using System;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.lib.RuleEngine.Autoplay;

internal sealed class LowestScoreStrategy : IAutoplayStrategy
{
  public string Name => "lowest";

  public LegalMove? Pick(LegalMoveSet legal, BoardContextForMove ctx, int seat, Random rng, MoveBudget budget)
    => ScoreExtremeStrategy.PickExtreme(legal, rng, highest: false);
}
