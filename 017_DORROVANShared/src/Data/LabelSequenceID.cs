namespace DORROVAN.Shared.Data;

/// <summary>
/// Legacy playfield label sequence identifiers. Retained only for the deprecated
/// ColorScheme string surface.
/// New code uses <see cref="LabelGroupIndex"/> with CommandType="CellText" instead.
/// </summary>
public enum LabelSequenceID
{
    /// <summary>
    /// Same numbers as LabelGroupIndex 0 to 12. Later groups have no member here.
    /// </summary>
    Title = 0,
    Status = 1,
    GameFSMState = 2,
    Other = 3,
    Victory = 4,
    WhoseMove = 5,
    PlayerName = 6,
    PassTurn = 7,
    PlayerScore = 8,
    GameScore = 9,
    TrickCount = 10,
    PlayerCardCount = 11,
    PlayDirection = 12
}
