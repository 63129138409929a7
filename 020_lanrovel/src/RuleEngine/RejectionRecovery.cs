using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.stateupdater;


internal sealed class RejectionRecovery
{
    private readonly TurnLedger _ledger;
    private readonly PluginRoster _plugins;
    private readonly TurnPayloadCodec _codec;
    private readonly Func<GameSession?> _session;
    private readonly IPlaybackEffects _effects;
    private readonly ITurnExecution _executor;
    private readonly ISystemUtils _systemUtils;
    private readonly SeatRoster _seats;

    public RejectionRecovery(TurnLedger ledger, PluginRoster plugins, TurnPayloadCodec codec,
        Func<GameSession?> session, IPlaybackEffects effects, ITurnExecution executor,
        ISystemUtils systemUtils, SeatRoster seats)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _plugins = plugins ?? throw new ArgumentNullException(nameof(plugins));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
    }

    private StateV2 RequireState() =>
        _session()?.State ?? throw new InvalidOperationException("gameStateV2 is not initialized; call REng_GameState_Initialize first");

    private ICardLocationManagerV2 RequireCards() =>
        _session()?.Cards ?? throw new InvalidOperationException("cardLocationManagerV2 is not initialized");

    private void Log(string message, int level = 3,
        [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0) =>
        _systemUtils.LogConsolePrintWithCaller(message, level, memberName, filePath, lineNumber, _seats.MyLoggingName());

    // PATH 1 — all-or-nothing reconciliation of a displaced in-flight tail. Adopts the incoming
    // server sequence and keeps our not-yet-judged in-flight records after it: server turns that
    // echo our own records are taken as they are, widget ops are interleaved, and any other server
    // turn is accepted only if it commutes with our displaced records (it is then executed in
    // place). Returns false on genuine divergence.
    public bool TryAdoptServerOrderForDisplacedTail(int firstMismatch, List<Rule_Engine_GameTurn> serverTurns)
    {
        // The tail holds our own records from firstMismatch onward; serverTurns is walked from
        // that same index, so both lists line up at position zero and prefix counts how many of
        // our records the server has already echoed.
        var tail = _ledger.TailFrom(firstMismatch);
        // A contiguous leading run of recognised tail records is the covered prefix; every
        // record after it is unjudged.
        var adopted = new List<Rule_Engine_GameTurn>();
        var interleaved = new List<WidgetOpMove>();
        int prefix = 0;
        for (int i = firstMismatch; i < serverTurns.Count; i++)
        {
            var serverTurn = serverTurns[i];
            // Echoes must appear in our own order: a server turn only matches the next unmatched
            // record, never a later one.
            if (prefix < tail.Count && _codec.TurnRecordsMatch(tail[prefix], serverTurn))
            {
                adopted.Add(serverTurn);
                prefix++;
                continue;
            }
            // Reached only when the server turn did not match; once every own record is echoed,
            // the loop stops and the remaining server turns are left out of the adopted list.
            if (prefix >= tail.Count)
                break; // every one of our records has been reconciled; anything still on the server is genuinely new information
            // Widget ops are unsequenced client effects: adopt them in place and add them to the
            // history afterwards.
            WidgetOpMove? widgetOp = null;
            // A payload the codec cannot parse counts as not a widget op and falls through to the
            // commutativity check.
            try { widgetOp = _codec.NotationToMove(serverTurn.Payload) as WidgetOpMove; } catch { /* untrustworthy payload */ }
            if (widgetOp is not null)
            {
                adopted.Add(serverTurn);
                interleaved.Add(widgetOp);
                continue;
            }
            // Only the still-unmatched records are checked, so echoed records never veto a foreign
            // turn.
            if (EvaluateInterceptorCommutativity(serverTurn, tail.GetRange(prefix, tail.Count - prefix), out var interceptor, out var parsedOwn)
                && interceptor is not null)
            {
                // Marked as a client action before execution so it runs as a foreign move rather
                // than as our own submission.
                interceptor.MoveType = MoveTypes.ACTION_CLIENT;
                if (_executor.ExecuteForeignMove(interceptor))
                {
                    // The interceptor must also appear in plugin-visible history ahead of our
                    // displaced moves.
                    adopted.Add(serverTurn);
                    // Runs after execution because the reorder expects the interceptor to be the
                    // last history entry.
                    ReorderHistoryInterceptorFirst(interceptor, parsedOwn);
                    Log($"[Path1] commutative interceptor at server index {i} adopted and executed in place — our displaced record(s) stay in flight");
                    continue;
                }
                Log($"[Path1] commutative interceptor at server index {i} FAILED to execute — genuine divergence", 2);
                // Returning false here leaves the ledger untouched, since AdoptServerOrder has not
                // yet run; the interceptor has still been executed.
                return false;
            }
            // State-bearing and not commutative — genuine divergence.
            Log($"[REng_Core_Server] displaced-tail reconciliation REFUSED at server index {i}: a state-bearing turn is interleaved before our already-applied record — genuine divergence", 2);
            return false;
        }
        // Example: a tail of 3 records with 2 echoed gives unjudged 1; that record is re-indexed
        // after the adopted turns and keeps its empty TurnId.
        int unjudged = tail.Count - prefix;
        _ledger.AdoptServerOrder(firstMismatch, adopted, tail.GetRange(prefix, unjudged));
        // Each neutral widget op in the adopted prefix joins the history.
        foreach (var op in interleaved) RequireState().MovesSinceStart.Add(op);
        Log($"[REng_Core_Server] displaced-tail reconciliation: adopted server order at index {firstMismatch} ({interleaved.Count} neutral turn(s) interleaved, {unjudged} in-flight record(s) re-indexed) — no replay needed");
        return true;
    }

    // Plain card moves are the only moves the commutativity voter and the reorder handle.
    internal static bool IsPlainCardMove(MoveBase? mb) => mb is Move m &&
        (m.MoveType == MoveTypes.USER_CARDPOSITIONALVALUECHANGE
         || m.MoveType == MoveTypes.USER_CARDPOSITIONVALUECHANGE
         || m.MoveType == MoveTypes.USER_CARDSPILEPOSITIONVALUECHANGE);

    // The commutativity voter for reconciliation: the foreign move and every displaced own move
    // must be plain card moves with disjoint containers and cards, and no registered rejection
    // policy may vote non-commutative.
    private bool EvaluateInterceptorCommutativity(
        Rule_Engine_GameTurn foreign,
        List<Rule_Engine_GameTurn> displacedOwn,
        out Move? foreignMove,
        out List<Move> parsedOwn)
    {
        foreignMove = null;
        parsedOwn = new List<Move>();
        // With nothing displaced there is nothing to commute with, so the caller treats the turn
        // as divergence.
        if (displacedOwn.Count == 0) return false;
        var inc = _codec.NotationToMove(foreign.Payload) as Move;
        if (!IsPlainCardMove(inc) || inc!.Cards is null || inc.Cards.Count == 0)
        {
            Log($"[Path1] base voter: foreign turn is not a plain card move — non-commutative");
            return false; // base voter: non-card / empty interceptors stay conservative
        }
        // A container is identified by all three indices, so two sequences in the same group count
        // as different containers.
        static string LocKey(CardLocation l) =>
            $"{l.ContainerIndex}:{l.GroupIndex}:{l.SequenceIndex}";
        var incomingCards = new HashSet<string>(inc.Cards.Select(c => c.CardGuid));
        // Both ends of the foreign move count; an own move touching either end, as source or
        // destination, is rejected.
        var incomingContainers = new HashSet<string> { LocKey(inc.Source), LocKey(inc.Destination) };
        foreach (var mine in displacedOwn)
        {
            var m = _codec.NotationToMove(mine.Payload) as Move;
            if (!IsPlainCardMove(m) || m!.Cards is null || m.Cards.Count == 0)
            {
                Log($"[Path1] base voter: a displaced own record is not a plain card move — non-commutative");
                return false;
            }
            if (incomingContainers.Contains(LocKey(m.Source)) || incomingContainers.Contains(LocKey(m.Destination)))
            {
                Log($"[Path1] base voter: container overlap with a displaced record — non-commutative");
                return false;
            }
            if (m.Cards.Any(c => incomingCards.Contains(c.CardGuid)))
            { Log($"[Path1] base voter: card overlap with a displaced record — non-commutative"); return false; }
            // Added before the plugin vote, but the out list is only meaningful when the method
            // returns true.
            parsedOwn.Add(m);
            // the plugin vote reads card attributes that thinned cards don't carry — hydrate
            // them from the session state.
            if (_plugins.PlayfieldTurnRejectionPolicies.Count > 0)
            {
                // Hydrated once per own move; Hydrate skips cards that already carry attributes,
                // so repeated calls on inc do not overwrite them.
                ThinCards.Hydrate(m, _session()?.State);
                ThinCards.Hydrate(inc, _session()?.State);
            }
            foreach (var factory in _plugins.PlayfieldTurnRejectionPolicies)
            {
                try
                {
                    // A fresh policy instance is built for every own move and every factory, so
                    // policies keep no state between votes.
                    var policy = factory.CreateInstance(PluginConfig.Empty);
                    var vote = policy.OnCommutativityCheck(m, inc);
                    if (vote == CommutativityVote.NonCommutative)
                    {
                        Log($"[Path1] policy '{factory.Name}' votes non-commutative");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // A throwing policy vetoes, so a faulty plugin can only make reconciliation
                    // refuse, never accept.
                    Log($"[Path1] policy '{factory.Name}' threw during the vote ({ex.Message}) — treating as non-commutative", 2);
                    return false;
                }
            }
        }
        foreignMove = inc;
        Log($"[Path1] base voter: disjoint plain card moves — commutative");
        return true;
    }

    // Moves the just-executed interceptor from the end of the history to just before our
    // displaced own move(s). The search is bounded to the recent tail; if no displaced move is
    // found there, the interceptor stays last and that is logged.
    private void ReorderHistoryInterceptorFirst(Move interceptor, List<Move> displacedOwnMoves)
    {
        // source→destination + card-set signature: card objects may differ in non-identity
        // fields while sharing locations and every card GUID.
        static string Sig(Move m) =>
            $"{m.Source.ContainerIndex}:{m.Source.GroupIndex}:{m.Source.SequenceIndex}>" +
            $"{m.Destination.ContainerIndex}:{m.Destination.GroupIndex}:{m.Destination.SequenceIndex}|" +
            string.Join(",", (m.Cards ?? []).Select(c => c.CardGuid).OrderBy(g => g));
        var playfield = RequireState().MovesSinceStart;
        // If a non-foreign entry was appended after execution, the reorder is skipped without
        // logging.
        if (playfield.Count < 2 || !ReferenceEquals(playfield[^1], interceptor)) return; // history ends elsewhere: nothing of ours displaced
        var displacedSigs = new HashSet<string>(displacedOwnMoves.Select(Sig));
        // The scan covers the displaced moves plus 8 more entries, e.g. 2 displaced moves scan at
        // most the 10 entries before the interceptor.
        int maxScan = displacedOwnMoves.Count + 8;
        int insertAt = -1;
        // Scanning backwards without breaking leaves insertAt at the earliest match, so the
        // interceptor lands ahead of all matched displaced moves.
        for (int i = playfield.Count - 2; i >= Math.Max(0, playfield.Count - 2 - maxScan); i--)
        {
            if (playfield[i] is Move m
                && (m.MoveType == MoveTypes.USER_CARDPOSITIONALVALUECHANGE
                    || m.MoveType == MoveTypes.USER_CARDPOSITIONVALUECHANGE
                    || m.MoveType == MoveTypes.USER_CARDSPILEPOSITIONVALUECHANGE)
                && displacedSigs.Contains(Sig(m)))
                insertAt = i;
        }
        if (insertAt < 0)
        {
            Log($"[Path1] ReorderHistoryInterceptorFirst: none of the {displacedOwnMoves.Count} displaced move(s) found in the last {maxScan} history entries — interceptor stays LAST; plugin-visible move order may differ from peers on this seat", 2);
            return;
        }
        // The interceptor is removed first; insertAt is below the last index, so it still points
        // at the same entry.
        playfield.RemoveAt(playfield.Count - 1);
        playfield.Insert(insertAt, interceptor);
    }

    // Path 2: re-drives a rejected turn through the normal user-move path against the current
    // state. Rejection policies may drop it (optionally running corrective effects). The stored
    // payload is never resubmitted as it is. Returns true iff a re-driven move was actually
    // applied and submitted.
    public async Task<bool> TryRedriveTurnAsync(string payload, string author)
    {
        var parsed = _codec.NotationToMove(payload);
        if (parsed is null) { Log("[Redrive] unparseable payload — dropped", 2); return false; }
        // Hydration runs before the policies so their decisions see card attributes.
        ThinCards.Hydrate(parsed, _session()?.State); // thinned card carries cardGUID alone — attrs lost
        foreach (var factory in _plugins.PlayfieldTurnRejectionPolicies)
        {
            RejectionDecision decision;
            // Every policy is consulted in order; the first Drop or DropWithEffects wins and later
            // policies are not asked.
            try { decision = factory.CreateInstance(PluginConfig.Empty).OnAfterResync(parsed); }
            catch (Exception ex)
            {
                Log($"[Redrive] policy '{factory.Name}' threw in OnAfterResync ({ex.Message}) — dropping (fail closed)", 2);
                return false;
            }
            if (decision.Resolution == RejectionResolution.Drop) { Log($"[Redrive] policy '{factory.Name}' says Drop — dropped"); return false; }
            if (decision.Resolution == RejectionResolution.DropWithEffects)
            {
                Log($"[Redrive] policy '{factory.Name}' says DropWithEffects — running the corrective effects");
                if (decision.Effects is not null && decision.Effects.HasEffects)
                    _effects.SendPlaybackStream(_effects.ExecuteAutoCompleteEffects(decision.Effects, latchDivergenceOnFailure: true));
                // Corrective effects are played back, but the turn still counts as not re-driven.
                return false;
            }
        }
        // A stored sequence record re-drives from its first card-move leaf.
        if (parsed is PlayTurn pt)
            parsed = pt.Moves?.FirstOrDefault(m => m is Move) ?? parsed;
        if (parsed is Move mv)
        {
            if (mv.MoveType != MoveTypes.USER_CARDPOSITIONALVALUECHANGE
                && mv.MoveType != MoveTypes.USER_CARDPOSITIONVALUECHANGE
                && mv.MoveType != MoveTypes.USER_CARDSPILEPOSITIONVALUECHANGE)
            { Log($"[Redrive] move type {mv.MoveType} is not re-drivable — dropped"); return false; }
            // Premise check: the move's cards must still be in their source container;
            // re-driving a move whose cards already left would move them back.
            var sourcePile = RequireCards().GetPile(mv.Source);
            // Cards are matched by GUID only, against the current pile at the move's source
            // location.
            var gone = (mv.Cards ?? []).Where(c => !sourcePile.Any(p => p.CardGuid == c.CardGuid)).ToList();
            // An empty card list counts as a lost premise, because there is nothing to move.
            if (mv.Cards is null || mv.Cards.Count == 0 || gone.Count > 0)
            {
                Log($"[Redrive] premise gone — {gone.Count} of {mv.Cards?.Count ?? 0} card(s) " +
                    $"no longer in the source container; dropped");
                return false;
            }
            Log($"[Redrive] re-driving {mv.Cards.Count} card(s) " +
                $"({mv.Source.ContainerIndex},{mv.Source.GroupIndex},{mv.Source.SequenceIndex}) → " +
                $"({mv.Destination.ContainerIndex},{mv.Destination.GroupIndex},{mv.Destination.SequenceIndex}) " +
                $"through the normal user-move path");
            bool applied = await _executor.RedriveUserMove(mv);
            Log(applied ? "[Redrive] re-driven move applied and resubmitted" : "[Redrive] re-driven move refused by validation — dropped");
            return applied;
        }
        if (parsed is Mutate mu)
        {
            // Re-driven through the normal path; a mutate that lost its premise is refused there.
            Log($"[Redrive] re-driving Mutate for {mu.Before?.CardGuid}");
            bool applied = await _executor.RedriveUserMove(mu);
            Log(applied ? "[Redrive] re-driven Mutate applied and resubmitted" : "[Redrive] re-driven Mutate refused (premise gone) — dropped");
            return applied;
        }
        Log($"[Redrive] payload type {parsed.MoveType} is not re-drivable — dropped");
        return false;
    }
}

// Thinned cards carry cardGUID alone; this restores their attributes from the session state
// (map lookup, no payload IO).
internal static class ThinCards
{
    public static void Hydrate(lanrovel.plugins.models.MoveBase move, lanrovel.plugins.models.StateV2? state)
    {
        if (move is PlayTurn pt)
        {
            foreach (var inner in pt.Moves ?? [])
                Hydrate(inner, state);
            return;
        }
        // Only moves with actions and cards are hydrated; anything else is left as it is.
        if (move is not lanrovel.plugins.models.Move m || m.Actions is null || m.Cards is null || state?.Containers is null)
            return;
        // Look in the move's source container first: two containers can hold cards with the
        // same GUID-independent attributes, so a global first-wins scan can pick the wrong copy.
        // The scan over all containers stays as a fallback.
        lanrovel.plugins.models.ContainerDto? source = null;
        // A lookup failure falls back to the scan over all containers.
        try { source = CardLocationHelper.CoreFindContainerByLocation(state.Containers, m.Source); } catch { }
        foreach (var c in m.Cards)
        {
            // Cards that already carry attributes are left alone, so hydration never overwrites
            // data.
            if (c is null || c.OtherAttributes is not null || string.IsNullOrEmpty(c.CardGuid)) continue;
            var full = Find(source, c.CardGuid);
            full ??= state.Containers.Select(cont => Find(cont, c.CardGuid)).FirstOrDefault(x => x is not null);
            // The attribute object is shared with the state's card, not copied.
            if (full is not null) c.OtherAttributes = full.OtherAttributes;
        }
    }
    private static lanrovel.plugins.models.Card? Find(lanrovel.plugins.models.ContainerDto? container, string guid)
        => container?.Cards?.FirstOrDefault(k => k is not null && k.CardGuid == guid);
}
