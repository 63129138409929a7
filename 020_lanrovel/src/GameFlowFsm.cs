/// <summary>
/// Finite State Machine for managing game flow.
/// This class uses a base FSM class and separates state handlers into a delegate class.
/// Manages all game actions and tracks game state using a reusable BaseFSM.
/// </summary>
internal class GameFlowFsm
{
    /// <summary>
    /// Base FSM for state management.
    /// </summary>
    private readonly BaseFSM<GameFlowState, GameFlowTrigger> _gameFSM;

    /// <summary>
    /// State handlers delegate class.
    /// </summary>
    private readonly GameFlowStateHandlers _stateHandlers;

    /// <summary>
    /// Reference to game status.
    /// </summary>
    public readonly RuleEngineImpl.GameStatus _gameStatus;

    /// <summary>
    /// Reference to RuleEngine for logging.
    /// </summary>
    public readonly RuleEngineImpl _ruleEngine;

    /// <summary>
    /// Constructor using dependency injection via game status and rule engine.
    /// </summary>
    public GameFlowFsm(RuleEngineImpl.GameStatus gameStatus, RuleEngineImpl ruleEngine)
    {
        _gameStatus = gameStatus;
        _ruleEngine = ruleEngine;
        // Must exist before ConfigureStateMachine, which binds delegates to this instance's
        // methods.
        _stateHandlers = new GameFlowStateHandlers(this);

        // Initialize the base FSM
        _gameFSM = new BaseFSM<GameFlowState, GameFlowTrigger>(GameFlowState.GameSetup);

        // Configure state transitions
        ConfigureStateMachine();

        // Update UI label immediately
        UpdateUILabelWithGameFSMState();
    }

    /// <summary>
    /// Configure the base FSM with states and transitions.
    /// </summary>
    private void ConfigureStateMachine()
    {
        // GameSetup state
        _gameFSM.Configure(GameFlowState.GameSetup, _stateHandlers.OnGameSetupEnter, _stateHandlers.OnGameSetupExit);
        // The flow is one cycle: GameSetup, DealCards, Play, GameWon, then GameSetup again;
        // NewGame also leads from Play back to GameSetup. A trigger fired from any other state is
        // ignored.
        _gameFSM.Permit(GameFlowState.GameSetup, GameFlowTrigger.GameInitialized, GameFlowState.DealCards);

        // DealCards state
        _gameFSM.Configure(GameFlowState.DealCards, _stateHandlers.OnDealCardsEnter, _stateHandlers.OnDealCardsExit);
        _gameFSM.Permit(GameFlowState.DealCards, GameFlowTrigger.CardsDealt, GameFlowState.Play);

        // Play state
        _gameFSM.Configure(GameFlowState.Play, _stateHandlers.OnPlayEnter, _stateHandlers.OnPlayExit);
        _gameFSM.Permit(GameFlowState.Play, GameFlowTrigger.GameWon, GameFlowState.GameWon);
        _gameFSM.Permit(GameFlowState.Play, GameFlowTrigger.NewGame, GameFlowState.GameSetup);

        // GameWon state
        _gameFSM.Configure(GameFlowState.GameWon, _stateHandlers.OnGameWonEnter, _stateHandlers.OnGameWonExit);
        _gameFSM.Permit(GameFlowState.GameWon, GameFlowTrigger.NewGame, GameFlowState.GameSetup);
    }

    /// <summary>
    /// Update the UI label with current FSM state.
    /// </summary>
    private void UpdateUILabelWithGameFSMState()
    {
        // Reads the base FSM's state, e.g. "Game FSM in State: Play".
        string stateStr = $"Game FSM in State: {CurrentState}";
        _gameStatus.UI_UpdateLabel((int)lanrovel.plugins.models.LabelSequenceID.GameFSMState, stateStr, true, true);
    }

    /// <summary>
    /// Fire GameInitialized trigger.
    /// </summary>
    public void FireTrigger_GameInitialized()
    {
        _gameFSM.Fire(GameFlowTrigger.GameInitialized);
        // The label is refreshed even when the trigger was ignored, so it always shows the current
        // state.
        UpdateUILabelWithGameFSMState();
    }

    /// <summary>
    /// Fire CardsDealt trigger.
    /// </summary>
    public void FireTrigger_CardsDealt()
    {
        _gameFSM.Fire(GameFlowTrigger.CardsDealt);
        UpdateUILabelWithGameFSMState();
    }

    /// <summary>
    /// Fire GameWon trigger.
    /// </summary>
    public void FireTrigger_GameWon()
    {
        _gameFSM.Fire(GameFlowTrigger.GameWon);
        UpdateUILabelWithGameFSMState();
    }

    /// <summary>
    /// Fire NewGame trigger.
    /// </summary>
    public void FireTrigger_NewGame()
    {
        // From GameWon this hides the victory label on exit, then resets the status on entering
        // GameSetup.
        _gameFSM.Fire(GameFlowTrigger.NewGame);
        UpdateUILabelWithGameFSMState();
    }

    /// <summary>
    /// Get current active state.
    /// </summary>
    public GameFlowState CurrentState => _gameFSM.CurrentState;

    /// <summary>
    /// Runs the exit handler of the current state and the entry handler of the given state
    /// without firing a trigger.
    /// </summary>
    public void TransitionTo(GameFlowState newState)
    {
        // Call exit handler for current state
        switch (CurrentState)
        {
            // Only the handlers run; the base FSM's CurrentState, PreviousState and the label stay
            // as they were, and no transition table is consulted, so any state may be named.
            case GameFlowState.GameSetup:
                _stateHandlers.OnGameSetupExit();
                break;
            case GameFlowState.DealCards:
                _stateHandlers.OnDealCardsExit();
                break;
            case GameFlowState.Play:
                _stateHandlers.OnPlayExit();
                break;
            case GameFlowState.GameWon:
                _stateHandlers.OnGameWonExit();
                break;
        }

        // Call entry handler for new state
        switch (newState)
        {
            case GameFlowState.GameSetup:
                _stateHandlers.OnGameSetupEnter();
                break;
            case GameFlowState.DealCards:
                _stateHandlers.OnDealCardsEnter();
                break;
            case GameFlowState.Play:
                _stateHandlers.OnPlayEnter();
                break;
            case GameFlowState.GameWon:
                _stateHandlers.OnGameWonEnter();
                break;
        }
    }

    /// <summary>
    /// Handle restart button click.
    /// </summary>
    public void HandleRestart()
    {
        // Entering GameSetup resets the status again through OnGameSetupEnter; leaving GameWon
        // hides the victory label.
        _gameStatus.Reset();
        if (CurrentState == GameFlowState.Play || CurrentState == GameFlowState.GameWon)
            FireTrigger_NewGame();
        else
            TransitionTo(GameFlowState.GameSetup);
    }
}
