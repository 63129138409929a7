using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.stateupdater;

/// <summary>
/// Applies one auto-complete token reveal: flips the face state of the named cards,
/// all-or-none, on the given state, and reports each card through a callback.
/// </summary>
/// <remarks>
/// Returns <c>false</c> with nothing applied when the step names a card that is not exactly once
/// in the container, or names the same card more than once. Tokens are untrusted input; a bad one
/// is a rejection (never a crash), all-or-none.
/// </remarks>
internal static class RevealStep
{
    /// <param name="state">The state the token is applied to.</param>
    /// <param name="step">The reveal: location, the named guids, the target polarity.</param>
    /// <param name="onApplied">Called once per resolved card, with the container address.</param>
    /// <param name="failure">Why the step is rejected; empty on success.</param>
    public static bool TryApply(StateV2 state, AutoCompleteStep step,
        System.Action<Card, ContainerAddress> onApplied, out string failure)
    {
        CardLocation? location = step.Location;
        if (location == null) { failure = $"the step has no Location"; return false; }
        if (step.CardGuids == null || step.CardGuids.Count == 0) { failure = $"the step names no cards (at {location})"; return false; }
        // Every guid must be distinct, or the token is nonsense.
        List<string> duplicateGuids = step.CardGuids.GroupBy(g => g).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicateGuids.Count > 0)
        {
            failure = $"the step names the same card more than once ({string.Join(", ", duplicateGuids)}) at {location}";
            return false;
        }
        ContainerDto? container = CardLocationHelper.CoreFindContainerByLocation(state.Containers, location, null);
        if (container == null) { failure = $"no container at {location}"; return false; }
        // A container with null Cards is treated as empty, so every named guid is then reported
        // missing.
        List<Card> cards = container.Cards ?? new List<Card>();
        // Resolve every named guid to exactly ONE card first (all-or-none): a guid missing from
        // the container, or present twice, rejects the whole step before anything is written.
        List<Card> resolved = new List<Card>(step.CardGuids.Count);
        List<string> missingGuids = new List<string>();
        List<string> ambiguousGuids = new List<string>();
        foreach (string guid in step.CardGuids)
        {
            // Guids compare by exact, case-sensitive string equality.
            List<Card> matches = cards.Where(c => c.CardGuid == guid).ToList();
            if (matches.Count == 0) missingGuids.Add(guid);
            else if (matches.Count > 1) ambiguousGuids.Add(guid);
            else resolved.Add(matches[0]);
        }
        if (missingGuids.Count > 0 || ambiguousGuids.Count > 0)
        {
            List<string> reasons = new List<string>();
            if (missingGuids.Count > 0) reasons.Add($"not in the container: {string.Join(", ", missingGuids)}");
            if (ambiguousGuids.Count > 0) reasons.Add($"in the container more than once: {string.Join(", ", ambiguousGuids)}");
            // Both reasons are reported together, joined by "; ", so one rejection lists every bad
            // guid.
            failure = $"reveal to face-{(step.FaceUp ? "up" : "down")} at {location} — {string.Join("; ", reasons)}";
            return false;
        }
        // Writes happen only here, after every guid has resolved; onApplied runs right after each
        // flip, in the order the step lists the guids.
        foreach (Card c in resolved)
        {
            c.IsFaceUp = step.FaceUp;
            onApplied(c, container.Address);
        }
        failure = "";
        return true;
    }
}
