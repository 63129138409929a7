/*
 * Plugin contract that takes a deck's card list and an integer seed and returns a card list.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

public interface IShuffleDeck : IPlugin
{
  List<Card> ShuffleDeck(List<Card> deckCards, int seed);
}
