namespace DORROVAN.Shared.Data;

/// <summary>
/// Why the Start button is disabled. Enum rather than free text so every
/// UI layer can own its own wording.
/// </summary>
public enum LobbyStartBlocker
{
    /// <summary>
    /// None is 0 and means Start is not blocked.
    /// </summary>
    None,
    AwaitingHumans,
    SeatsMissing,
    NoFittingPlayfield
}
