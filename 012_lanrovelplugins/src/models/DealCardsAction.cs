using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models;

/// <summary>
/// Command for dealing a number of cards to one player's hand.
/// </summary>
public class DealCardsAction
{
    /// <summary>
    /// Neither value is range-checked here.
    /// </summary>
    public DealCardsAction(int nbrCards, int playerIndex)
    {
        NbrCards = nbrCards;
        PlayerIndex = playerIndex;
    }

    /// <summary>
    /// Any number greater than 0.
    /// </summary>
    public int NbrCards { get; set; }

    /// <summary>
    /// 0-3 indicates which player should get the hand, -1 for none.
    /// </summary>
    public int PlayerIndex { get; set; }
}

/// <summary>
/// Result information for a single player after dealing.
/// </summary>
public class DealCardsPlayerInfo
{
    public DealCardsPlayerInfo(int nbrCards)
    {
        NbrCards = nbrCards;
    }

    public int NbrCards { get; set; }
}
