/*
 * Fixed group indices; the values are sparse (0, 3, 5), not consecutive.
 */
namespace lanrovel.plugins.models;

public enum GroupIndexConstants
{
  HAND_GROUP_INDEX = 0,
  LABEL_GROUP_INDEX = 3,
  STOCK_PILE_GROUP_INDEX = 5
}
