/*
 * Plugin contract that takes a hand's card list and returns a card list.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

public interface ISortHand : IPlugin
{
  List<Card> SortHand(List<Card> handCards);
}
