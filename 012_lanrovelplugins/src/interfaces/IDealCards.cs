using lanrovel.plugins.models;
using System.Collections.Generic;

namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// A deck size of N produces the ordered list of deal actions; the host runs them strictly in
    /// list order.
    /// </summary>
    public interface IDealCards : IPlugin
    {
        /// <summary>
        /// Returns a list of actions to deal cards for a deck of <paramref name="deckSize"/> cards
        /// to the players described by <paramref name="playerInfos"/>.
        /// </summary>
        /// <param name="deckSize">The deck size.</param>
        /// <param name="playerInfos">Dealing information for each player.</param>
        /// <returns>A list of actions to be executed in order.</returns>
        List<DealCardsAction> DealCards(int deckSize, List<DealCardsPlayerInfo> playerInfos);
    }
}
