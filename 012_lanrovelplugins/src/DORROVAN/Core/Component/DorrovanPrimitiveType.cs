/*
 * Enumerates DORROVAN component kinds as fixed integer codes.
 */
namespace DORROVAN.Core.Component
{
    public enum DorrovanPrimitiveType
    {
        /// <summary>
        /// Zero is the enum's default value, so an unset field reads as None.
        /// </summary>
        None = 0,
        LandingPad = 1,
        CardGameController = 2,
        SolitaireController = 3,
        MultiplayerGameController = 4,
        AIPlayer = 5,
        DeckOfCards = 6,
        DeckOfCustomCards = 7,
        CardGenerator = 8,
        DeckGenerator = 9,
        Label = 10,
        Button = 11,
    }
}
