using System;
using System.Collections.Generic;

/// <summary>
/// Base FSM class providing common state machine functionality.
/// Can be reused by any FSM implementation.
/// </summary>
/// <typeparam name="TState">The state enum type</typeparam>
/// <typeparam name="TTrigger">The trigger/transition enum type</typeparam>
internal class BaseFSM<TState, TTrigger>
{
    private TState _currentState;
    private TState _previousState;

    public TState CurrentState => _currentState;
    public TState PreviousState => _previousState;

    /// <summary>
    /// At most one handler pair per state and one target per (state, trigger); later Configure or
    /// Permit calls replace earlier ones, and a null handler clears it.
    /// </summary>
    private readonly Dictionary<TState, StateConfig> _stateConfigs = new();
    private readonly Dictionary<(TState, TTrigger), TState> _transitions = new();

    public BaseFSM(TState initialState)
    {
        _currentState = initialState;
        _previousState = initialState;
    }

    /// <summary>
    /// Configure entry/exit handlers for a state
    /// </summary>
    public void Configure(TState state, Action? onEntry, Action? onExit)
    {
        if (!_stateConfigs.ContainsKey(state))
        {
            _stateConfigs[state] = new StateConfig();
        }

        _stateConfigs[state].OnEntry = onEntry;
        _stateConfigs[state].OnExit = onExit;
    }

    /// <summary>
    /// Define a transition from a state based on a trigger
    /// </summary>
    public void Permit(TState state, TTrigger trigger, TState targetState)
    {
        _transitions[(state, trigger)] = targetState;
    }

    /// <summary>
    /// Define a reentry transition (same state, re-trigger entry)
    /// </summary>
    public void PermitReentry(TState state, TTrigger trigger)
    {
        _transitions[(state, trigger)] = state;
    }

    /// <summary>
    /// Handle internal transition (action within current state)
    /// </summary>
    public void InternalTransition(TState state, TTrigger trigger, Action action)
    {
        // Runs the action now, and only if the machine is already in that state; nothing is kept
        // for later Fire calls.
        if (_currentState!.Equals(state))
        {
            action();
        }
    }

    /// <summary>
    /// Fire a trigger to potentially transition to a new state
    /// </summary>
    public void Fire(TTrigger trigger)
    {
        var key = (_currentState, trigger);

        // A trigger with no transition from the current state is ignored: no handlers run and the
        // state is unchanged.
        if (_transitions.TryGetValue(key, out var targetState))
        {
            // Call exit handler
            if (_stateConfigs.TryGetValue(_currentState, out var currentConfig) && currentConfig.OnExit != null)
            {
                currentConfig.OnExit();
            }

            // Exit runs while CurrentState is still the old state; entry sees the new one with
            // PreviousState set. For a reentry both run on the same state.
            _previousState = _currentState;
            _currentState = targetState;

            // Call entry handler
            if (_stateConfigs.TryGetValue(_currentState, out var targetConfig) && targetConfig.OnEntry != null)
            {
                targetConfig.OnEntry();
            }
        }
    }

    /// <summary>
    /// Fire a trigger with a typed argument; the argument is not used.
    /// </summary>
    public void Fire<TArg>(TTrigger trigger, TArg arg)
    {
        Fire(trigger);
    }

    private class StateConfig
    {
        public Action? OnEntry { get; set; }
        public Action? OnExit { get; set; }
    }
}
