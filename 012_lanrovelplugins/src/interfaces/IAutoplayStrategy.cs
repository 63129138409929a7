using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// The decision layer that picks one move out of a legal move set.
    /// </summary>
    public interface IAutoplayStrategy
    {
        /// <summary>
        /// Pick returns null when the legal set offers nothing to play.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Pick one move from the legal set of the position faced by the player,
        /// or null when there is none.
        /// </summary>
        LegalMove? Pick(LegalMoveSet legalMoves,
                        BoardContextForMove context,
                        int playerSite,
                        Random rng,
                        MoveBudget budget);
    }
}
