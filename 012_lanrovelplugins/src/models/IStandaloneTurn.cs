/*
 * Read-only turn data (payload, author, turn index), the argument type of SendServerMove.
 */
namespace lanrovel.plugins.models;

public interface IStandaloneTurn
{
  string Payload { get; }
  string Author { get; }
  int TurnIndex { get; }
}
