using lanrovel.plugins.helpers;
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces
{
    public interface ILegalMoves : IPlugin
    {
        /// <summary>
        /// This is the same identifier the advisor exposes, which lets the two contracts be matched
        /// for one game.
        /// </summary>
        string GameName { get; }

        /// <summary>
        /// Validate one candidate action against the position.
        /// </summary>
        bool IsLegalMove(BoardContextForMove context, int playerSite, AutoplayAction move);

        /// <summary>The legal move set for the position, under the budget.</summary>
        LegalMoveSet GetLegalMoves(BoardContextForMove context, int playerSite, MoveBudget budget);
    }
}
