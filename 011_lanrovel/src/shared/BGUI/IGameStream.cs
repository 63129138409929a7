namespace lanrovel.shared.BGUI;

/// <summary>
/// What the engine tells its table surface: the surface it draws on and the game events.
/// </summary>
public interface IGameStream
{
    void RegisterSurface(IGameSurface surface);

    event ItIsYourTurnHandler? ItIsYourTurn;
    event GameTurnsUpdatedHandler? GameTurnsUpdated;
    event GameActionAcceptedHandler? GameActionAccepted;
    event TurnSubmittedHandler? TurnSubmitted;
    event GameStateUpdatedHandler? GameStateUpdated;
    event GameTurnsUpdatedHandler? GameResetDetected;
    event PlayfieldVersionDetectedHandler? PlayfieldVersionDetected;
    event GameTurnsUpdatedHandler? HistoryDivergenceDetected;
    event RecoveryActivityHandler? RecoveryActivityChanged;
    event SwitchTableDetectedHandler? SwitchTableDetected;
}
