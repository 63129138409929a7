/// <summary>
/// State handler delegate class for GameFlowFsm.
/// Extracts state entry/exit logic from the main FSM class.
/// </summary>
internal class GameFlowStateHandlers
{
    private readonly GameFlowFsm fsm;

    public GameFlowStateHandlers(GameFlowFsm fsm)
    {
        // The fsm's status and engine fields are read only when a handler runs, not here.
        this.fsm = fsm;
    }

    /// <summary>
    /// Handle game setup state entry.
    /// </summary>
    public void OnGameSetupEnter()
    {
        // Runs on every entry to GameSetup, whether by the NewGame trigger or by TransitionTo.
        fsm._gameStatus.Reset();
    }

    /// <summary>
    /// Handle game setup state exit.
    /// </summary>
    public void OnGameSetupExit()
    {
    }

    /// <summary>
    /// Handle deal cards state entry.
    /// </summary>
    public void OnDealCardsEnter()
    {
    }

    /// <summary>
    /// Handle deal cards state exit.
    /// </summary>
    public void OnDealCardsExit()
    {
    }

    /// <summary>
    /// Handle play state entry.
    /// </summary>
    public void OnPlayEnter()
    {
    }

    /// <summary>
    /// Handle play state exit.
    /// </summary>
    public void OnPlayExit()
    {
    }

    /// <summary>
    /// Handle game won state entry.
    /// </summary>
    public void OnGameWonEnter()
    {
        // Entry and exit are paired on the victory label: whatever leaves GameWon, NewGame or a
        // restart, hides it again.
        fsm._gameStatus.UI_UpdateLabel((int)lanrovel.plugins.models.LabelSequenceID.Status, "Congratulations! You've won!", true, true);
        fsm._gameStatus.UI_UpdateLabel((int)lanrovel.plugins.models.LabelSequenceID.WhoseMove, "hiding this... ", false, true);

        // Log entry event via RuleEngineImpl
        fsm._ruleEngine.LogMessage(this, $"[OnGameWonEnter] Game state transitioned to GameWon", 4);

        // Toggle label visibility via game status
        fsm._gameStatus.UI_ShowVictoryLabel(true);
    }

    /// <summary>
    /// Handle game won state exit.
    /// </summary>
    public void OnGameWonExit()
    {
        // Hide victory label
        fsm._gameStatus.UI_ShowVictoryLabel(false);
    }
}
