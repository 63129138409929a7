namespace lanrovel.plugins.models;

public enum LabelSequenceID
{
  Title,
  Status,
  GameFSMState,
  Other,
  Victory,
  WhoseMove,
  YourName,
  PassTurn,
  PlayerScore,
  /// <summary>
  /// Kept in place because later members' numeric values depend on its position.
  /// </summary>
  GameScore, // use Remaining Cards and Tricks Taken and Pass Turn instead starting Feb 2025
  TrickCount, // use Tricks Taken instead starting Feb 2025
  PlayerCardCount,
  PlayDirection
}
