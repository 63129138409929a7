/*
 * Serializable component kinds; Unknown is the zero value, so an unset field of this type reads as
 * Unknown.
 */
namespace lanrovel.plugins.models;

[Serializable]
public enum ComponentType
{
  Unknown,
  LandingPad,
  MultiplayerGameController,
  Label,
  Button,
  DeckOfCards,
  DeckOfCustomCards,
  AIPlayer,
  Table
}
