/*
 * Same signature as ISortHand, but a separate plugin type, so each is implemented on its own.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

public interface IUiSortHand : IPlugin
{
  List<Card> SortHand(List<Card> handCards);
}
