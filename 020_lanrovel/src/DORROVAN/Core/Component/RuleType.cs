/*
 * Names the rule kinds, from rank and suit sequences to card count limits.
 */
namespace DORROVAN.Core.Component
{
    internal enum RuleType
    {
        RankSequence,
        SuitSequence,
        ColorAlternation,
        EmptyPlacement,
        MaxCardCount,
        StartingRank,
        MultipleCardPlacement
    }
}
