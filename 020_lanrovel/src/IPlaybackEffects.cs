/*
 * Runs auto-complete steps locally or sends them on as a stream; the divergence latch flag is
 * optional and defaults to off.
 */
using System.Collections.Generic;
using lanrovel.plugins.interfaces;

internal interface IPlaybackEffects
{
    List<AutoCompleteStep> ExecuteAutoCompleteEffects(
        AutoCompleteResult result,
        bool latchDivergenceOnFailure = false);

    void ExecuteLocalPlaybackStream(List<AutoCompleteStep> steps);

    void SendPlaybackStream(List<AutoCompleteStep> stream);
}
