using System.Collections.Generic;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.lib.GameEngine;

/// <summary>
/// One forward step of replay playback. The ordered turns may lead the engine's history
/// over a rebuilt base (server persists the post-seed resurrection log while the retained
/// sim rebuilds from the boundary), so the step applies the coherent forward portion
/// ONLY — a boundary marker anywhere in the pending turns ends it. Within the remainder
/// <see cref="IRuleEngine.ServerTableUpdate"/> resets and replays the whole log while
/// folding its already-applied prefix: prefix no-ops, log-start reset + any continue
/// GameReset replays (the game's seed rebuild), boundaries rebuild.
/// </summary>
internal static class ReplayStep
{
    /// <summary>
    /// held is how many ordered turns the engine already has. NotForward means nothing is pending.
    /// </summary>
    public static StoredTurnStep Forward(IRuleEngine engine, List<Rule_Engine_GameTurn> ordered, int held)
    {
        if (ordered.Count <= held)
            return StoredTurnStep.NotForward;
        // The whole chunk is one stream page and the engine already validated the
        // first position — the rest is forward BY CONTRACT (the engine returns after a
        // valid turn). A boundary marker anywhere ends it; a mid-chunk mismatch is
        // reported by the engine's history divergence after the update.
        for (int i = held; i < ordered.Count; i++)
        {
            string? payload = ordered[i].Payload;
            // Only the pending turns from held onward are checked. Markers inside the already-held
            // prefix do not stop the step.
            if (ReplayMarkers.TryParseGameReset(payload) != null
                || ReplayMarkers.TryParsePlayfieldVersion(payload) != null
                || ReplayMarkers.TryParseSwitchTable(payload) != null)
            {
                return StoredTurnStep.Marker;
            }
        }
        // The whole ordered list is passed, not just the pending tail; the engine folds the prefix
        // it already holds.
        engine.ServerTableUpdate(ordered);
        // Divergence is consumed, which clears it, so it is reported only once per update.
        return engine.ConsumeHistoryDivergence() ? StoredTurnStep.Diverged : StoredTurnStep.Applied;
    }
}
