/*
 * Turns a widget plugin's published turn status into legal moves for one seat. Read scans the
 * public state JSON texts in ordinal key order and returns the first that opts in with engineMoves
 * true and a positive turnSeat, with its run actions for that seat. LegalMoves tries each movable
 * top card of a landing-pad zone against the drag and validate callbacks, and uses the status
 * actions only when no card move survives. Zone ownership comes from an OwnerSeat property, else
 * from a site index of 1 or more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanrovel.lib.RuleEngine.Autoplay
{
    /// <summary>Widget Turn Status bridge.</summary>
    internal static class TurnStatusFallback
    {
        /// <summary>
        /// Plugin is the public-state key the status came from; Seat is that state's positive
        /// turnSeat.
        /// </summary>
        public sealed record TurnStatus(string Plugin, int Seat, IReadOnlyList<AutoplayAction> Actions);

        /// <summary>
        /// Group index that marks a zone as a hand, but only at a site index of 1 or more.
        /// </summary>
        private const int HandGroup = 6;
        /// <summary>
        /// Zones in this group are never offered as move sources, even when unowned.
        /// </summary>
        private const int BoxGroup = 23;

        /// <summary><c>PropDto</c> key under which a plugin may declare a pile's owning seat.</summary>
        public const string OwnerSeatProperty = "OwnerSeat";

        /// <summary>
        /// Status field that must hold the JSON boolean true; a string "true" or a missing field
        /// skips that state.
        /// </summary>
        public const string OptInField = "engineMoves";

        public static TurnStatus? Read(IReadOnlyDictionary<string, string>? publicStates)
        {
            if (publicStates == null)
            {
                return null;
            }
            // Ordinal key order makes the pick deterministic: when two states opt in, the lower
            // key wins and the other is never read.
            foreach (var (key, txt) in publicStates.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                JObject? status;
                try
                {
                    // Dates are not parsed, so date-like argument strings keep their text; a null
                    // text is read as empty.
                    using var r = new JsonTextReader(new StringReader(txt ?? ""))
                    {
                        DateParseHandling = DateParseHandling.None
                    };
                    // Any text that is not an object with an object-valued status leaves status
                    // null, and the check below skips it.
                    status = (JToken.ReadFrom(r) as JObject)?["status"] as JObject;
                }
                catch (JsonException) { continue; }
                if (status?[OptInField]?.Type != JTokenType.Boolean || !status[OptInField]!.Value<bool>())
                {
                    continue;
                }
                var turnSeat = status["turnSeat"];
                // A zero, negative or non-integer seat such as 2.0 disqualifies the whole state.
                if (turnSeat?.Type != JTokenType.Integer || turnSeat.Value<int>() <= 0)
                {
                    continue;
                }
                int seat = turnSeat.Value<int>();
                var actions = new List<AutoplayAction>();
                if (status["actions"] is JArray arr)
                {
                    foreach (var a in arr.OfType<JObject>())
                    {
                        // Actions without a non-empty string run are dropped.
                        string run = a["run"]?.Type == JTokenType.String ? (a["run"]!.Value<string>() ?? "") : "";
                        if (run.Length == 0)
                        {
                            continue;
                        }
                        var aSeat = a["seat"];
                        // Only actions for the turn seat are kept; an action with no integer seat
                        // is dropped too.
                        if (aSeat?.Type != JTokenType.Integer || aSeat.Value<int>() != seat)
                        {
                            continue;
                        }
                        var args = new Dictionary<string, string>(StringComparer.Ordinal);
                        if (a["args"] is JObject argsObj)
                        {
                            foreach (var p in argsObj.Properties())
                            {
                                // Null arguments are omitted; strings pass through raw and other
                                // values become compact JSON, so {"n":3,"who":"me","x":null} gives
                                // n="3" and who="me".
                                if (p.Value.Type != JTokenType.Null)
                                {
                                    args[p.Name] = p.Value.Type == JTokenType.String
                                        ? (p.Value.Value<string>() ?? "")
                                        : p.Value.ToString(Formatting.None);
                                }
                            }
                        }
                        // The label joins key and run, so key cards with run draw gives "cards
                        // draw".
                        actions.Add(AutoplayAction.MakeRunManipulation(run, args, "WIDGET", key + " " + run));
                    }
                }
                // A state that passes the gates ends the scan even with an empty action list.
                return new TurnStatus(key, seat, actions);
            }
            return null;
        }

        /// <summary>
        /// drag reports the valid targets for lifting cards from a location and validate is the
        /// final move check; neither is called for zones that fail the ownership tests.
        /// </summary>
        public static LegalMoveSet LegalMoves(StateV2 state, int seat, TurnStatus status,
            Func<List<Card>, CardLocation, DragResultV2> drag,
            Func<Move, bool> validate)
        {
            var moves = new List<LegalMove>();
            // Only landing pads take part, as both sources and destinations.
            var zones = state.Containers.Where(c => c.ContainerType == "LandingPad").ToList();
            // ord numbers added moves 0, 1, 2 in the order produced, which follows source then
            // destination address.
            long ord = 0;
            foreach (var src in zones.OrderBy(Order))
            {
                if (src.Cards == null || src.Cards.Count == 0 || !MayLiftFrom(src, seat))
                {
                    continue;
                }
                // Only the last card in the list is offered, one card per move.
                var top = src.Cards[src.Cards.Count - 1];
                // A face-down top card may be lifted only from the seat's own hand.
                if (!top.IsMovable || (!IsHandOf(src, seat) && !top.IsFaceUp))
                {
                    continue;
                }
                var from = Location(src.Address);
                var targets = drag(new List<Card> { top }, from).ValidTargets;
                // A destination must differ from the source, accept drops from this seat and
                // appear in drag's targets, matched by site, group and sequence index.
                foreach (var dest in zones.Where(d => !ReferenceEquals(d, src) && MayDropInto(d, seat) &&
                                                      targets.Any(t => Same(t, d.Address)))
                                              .OrderBy(Order))
                {
                    var mv = new Move
                    {
                        MoveType = MoveTypes.Transfer,
                        Cards = new List<Card> { top },
                        Source = from,
                        Destination = Location(dest.Address)
                    };
                    // Candidates rejected by validate are dropped.
                    if (validate(mv))
                    {
                        moves.Add(LegalMove.Of(AutoplayAction.MakePlayCard(mv, "fallback"),
                            ord++, top.DisplayName + " → " + dest.ContainerId, new[] { top.CardGuid }, 1.0));
                    }
                }
            }
            // Status actions enter only when no card move passed, weighted 0.0 against 1.0 for
            // card moves and labelled with their function uid.
            if (moves.Count == 0)
            {
                foreach (var a in status.Actions)
                {
                    moves.Add(LegalMove.Of(a, ord++, a.FunctionUid, null, 0.0));
                }
            }
            return new LegalMoveSet(moves, true);
        }

        private static (int, int, int) Order(ContainerDto c) =>
            (c.Address.SiteIndex, c.Address.GroupIndex, c.Address.SequenceIndex);

        /// <summary>
        /// OwnerSeat "3" gives 3 at any site; a missing, unparsable or non-positive OwnerSeat falls
        /// back to the site, so site 2 gives 2 and site 0 gives null, meaning unowned.
        /// </summary>
        private static int? Owner(ContainerDto c)
        {
            return c.Props != null && c.Props.TryGetValue(OwnerSeatProperty, out var o) &&
                   int.TryParse(o, out var seat) && seat >= 1
                ? seat
                : (c.Address.SiteIndex >= 1
                    ? c.Address.SiteIndex
                    : (int?)null);
        }

        private static bool IsHand(ContainerDto c) =>
            c.Address.GroupIndex == HandGroup && c.Address.SiteIndex >= 1;

        private static bool IsHandOf(ContainerDto c, int seat) =>
            IsHand(c) && c.Address.SiteIndex == seat;

        /// <summary>
        /// For seat 2, its hand at site 2 group 6 qualifies, as does an unowned zone outside the
        /// hand and box groups; any owned zone, including another seat's pile, does not.
        /// </summary>
        private static bool MayLiftFrom(ContainerDto c, int seat) =>
            IsHandOf(c, seat) ||
            (!IsHand(c) && Owner(c) == null && c.Address.GroupIndex != BoxGroup);

        /// <summary>
        /// Drops go only to the seat's own hand or a non-hand zone it owns, so an unowned zone is
        /// never a destination.
        /// </summary>
        private static bool MayDropInto(ContainerDto c, int seat) =>
            IsHandOf(c, seat) || (!IsHand(c) && Owner(c) == seat);

        private static bool Same(ContainerAddress a, ContainerAddress b) =>
            a.SiteIndex == b.SiteIndex && a.GroupIndex == b.GroupIndex && a.SequenceIndex == b.SequenceIndex;

        /// <summary>
        /// ContainerIndex takes the site index; group and sequence copy across unchanged.
        /// </summary>
        private static CardLocation Location(ContainerAddress a) => new CardLocation
        {
            ComponentType = 1,
            ContainerIndex = a.SiteIndex,
            GroupIndex = a.GroupIndex,
            SequenceIndex = a.SequenceIndex
        };
    }
}
