/*
 * Fixed container indices: 0 for the common container, 1 for player one.
 */
namespace lanrovel.plugins.models;

public enum ContainerIndexConstants
{
  CONTAINER_COMMON = 0,
  CONTAINER_PLAYER1 = 1
}
