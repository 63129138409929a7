namespace lanrovel.plugins.models;

/// <summary>
/// Serializable, so the numeric order is part of stored data; append new members at the end.
/// </summary>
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
  Table,
  /// <summary>A card container (pile) is addressed as a landing pad.</summary>
  Container = LandingPad
}
