using System.Threading;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.games.WorkshopRuleEngine;


/// <summary>
/// One live game session: the bound root state, its version stamp, the card location manager,
/// the flow FSM and the sparse-grid host.
/// </summary>
internal sealed class GameSession
{
    private static long s_lastStateVersion;
    private readonly RuleEngineImpl _engine;

    private readonly IRuleEngineUpdates
        _adapter; // The update sink handed to this session's card location manager
    private SparseGridHost? _sparseGridHost; // Lazily built; bound to this session's root StateV2

    public GameSession(RuleEngineImpl engine, IRuleEngineUpdates adapter)
    {
        _engine = engine;
        _adapter = adapter;
    }

    public StateV2? State { get; private set; } // V2 object tree in this session.
    public long StateVersion { get; private set; } // Global monotonic version stamp; 0 = never mutated.

    /// <summary>
    /// Called after any mutation of this session's state. Stamps a new global version, so any
    /// holder of the old value sees a different one.
    /// </summary>
    public void NoteStateMutation()
    {
        // The counter is static and shared by every session, so two sessions never carry the same
        // stamp and a bound session never reads 0.
        StateVersion = Interlocked.Increment(ref s_lastStateVersion);
    }

    public ICardLocationManagerV2? Cards { get; private set; } // The CLMgr used for this session

    public GameFlowFsm? Fsm { get; private set; } // Designer-authored flow FSM; null when not configured.

    /// <summary>Runtime sparse-grid host over this session's root state, built on first use; null while no state is bound.</summary>
    public SparseGridHost? SparseGridHost
    {
        get
        {
            // Built only once a state is bound; BindState clears it so the next read wraps the new
            // root.
            if (_sparseGridHost == null && State != null)
                _sparseGridHost = new SparseGridHost(State);
            return _sparseGridHost;
        }
    }

    /// <summary>
    /// Bind the root state of this session. Rebuilds the card location manager and drops the cached
    /// sparse-grid host so it is built over the new root.
    /// </summary>
    /// <param name="state">Root state</param>
    public void BindState(StateV2? state)
    {
        State = state;
        // The card manager gets NoteStateMutation as its callback, so card moves bump the version
        // too.
        Cards = state == null
            ? null
            : new CardLocationManagerV2(state, _engine, _adapter, NoteStateMutation); // Per-session CLMgr
        _sparseGridHost = null;
        // Stamps even when binding null, so holders of the old version see the unbind as a change.
        NoteStateMutation();
    }

    public void InstallFsm(GameFlowFsm? fsm)
    {
        Fsm = fsm;
    }
}
