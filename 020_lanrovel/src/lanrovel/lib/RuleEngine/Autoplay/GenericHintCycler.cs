using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.lib.RuleEngine.Autoplay
{
    /// <summary>
    /// Stateful per board: keeps the ranked list and the shown index between clicks, so one
    /// instance must not be shared across seats or tables.
    /// </summary>
    internal sealed class GenericHintCycler
    {
        // ── Generic hint: click Hint → steps to the next ranked move each click ──

        private string _sig = "";
        /// <summary>
        /// -1 means nothing shown yet for the current signature; the first forward click lands on
        /// index 0, the first backward click on the last move.
        /// </summary>
        private int _shown = -1;
        private List<LegalMove> _cache = new();
        /// <summary>
        /// Dots switched on by the previous click, so the next click can switch exactly those off.
        /// </summary>
        private List<CardLocation> _lastDots = new();

        // Hint colors: landing dots and card outlines.
        private const string DotColor = "#ffd24a";
        private const string OutlineColor = "#f7ec59";

        // Keyed on seat, move-history count and state version: the ranking is recomputed
        // only when one of them changes.
        public AutoCompleteResult Handle(ILegalMoves legalMoves, BoardContextForMove ctx, int seat, int direction, long stateVersion = 0)
        {
            // Example: seat 2, 14 moves in history, version 7 gives "2:14:7". Any new move or
            // state change resets the cycle to the start.
            var sig = $"{seat}:{ctx.MoveHistory?.Count ?? 0}:{stateVersion}";
            if (sig != _sig)
            {
                var budget = MoveBudget.Hints;
                var set = legalMoves.GetLegalMoves(ctx, seat, budget);
                // Steppable = a primary action that carries a move; ranked by score, then sort key.
                _cache = (set?.Moves ?? System.Array.Empty<LegalMove>())
                    .Where(m => m?.Action is { Kind: AutoplayAction.ActionKind.PlayCard, Move: not null })
                    .OrderByDescending(m => m.Score)
                    .ThenBy(m => m.SortKey)
                    .ToList();
                _sig = sig;
                // A new ranking invalidates the old position, so stepping restarts.
                _shown = -1;
            }

            var result = new AutoCompleteResult { LocalOnly = true };

            // With nothing to suggest, every earlier mark is still cleared so stale hints don't
            // linger.
            if (_cache.Count == 0)
            {
                result.Steps.Add(Ui("CardSelect", "|set"));
                result.Steps.Add(Ui("HintOutline", ""));
                AddDotOff(result);
                result.Steps.Add(Ui("HintLog", "Hint: no legal move."));
                return result;
            }

            var n = _cache.Count;
            int idx;
            // direction 1 steps backward with wrap-around. With n = 3 and _shown = 0:
            // ((0-1)%3+3)%3 = 2. The +n guards against C#'s negative remainder.
            if (direction == 1)
                idx = _shown < 0 ? n - 1 : ((_shown - 1) % n + n) % n;
            else
                idx = ((_shown + 1) % n + n) % n;

            var pick = _cache[idx];
            _shown = idx;
            var moves = MovesOf(pick);
            // MovesOf always returns at least one move, because the filter above guarantees
            // Action.Move is not null.
            var m0 = moves[0];

            // ── Card indicator: the pick's own highlight list if it has one, else the cards of its moves.
            var guids = pick.HighlightGuids is { Count: > 0 }
                ? pick.HighlightGuids.ToList()
                : moves.SelectMany(m => m.Cards ?? new List<Card>()).Select(c => c.CardGuid).Distinct().ToList();
            var cardSel = string.Join(",", guids);
            // Moves without a source count as "", so one sourced and one unsourced move already
            // count as several sources.
            var multiSource = moves.Select(m => m.Source is { } s ? $"{s.ContainerIndex}:{s.GroupIndex}:{s.SequenceIndex}" : "")
                                    .Distinct().Count() > 1;
            // Hand sources, several sources or cards spread over containers select the cards; otherwise they are outlined.
            if (SourceIsHand(ctx, m0.Source) || multiSource || !AllInOneContainer(ctx, guids))
            {
                // The set and outline channels are always both written, one of them emptied, so a
                // hint never shows both styles at once.
                result.Steps.Add(Ui("CardSelect", cardSel + "|set"));
                result.Steps.Add(Ui("HintOutline", ""));
            }
            else
            {
                result.Steps.Add(Ui("CardSelect", "|set"));
                result.Steps.Add(Ui("HintOutline", cardSel + "|" + OutlineColor));
            }

            // Landing dots: one per unique destination of the pick, replacing the previous step's dots.
            AddDotOff(result);
            // The old dots are switched off before the new ones go on, so a destination shared by
            // both clicks ends up on.
            foreach (var d in Destinations(pick, moves))
            {
                result.Steps.Add(AutoCompleteStep.MakeUIUpdate(new UIUpdate
                {
                    ComponentType = "LandingDot",
                    ContainerIndex = d.ContainerIndex, GroupIndex = d.GroupIndex, SequenceIndex = d.SequenceIndex,
                    Text = "on|" + DotColor
                }));
                _lastDots.Add(d);
            }

            var label = string.IsNullOrEmpty(pick.Label) ? Describe(moves) : pick.Label;
            // The shown position is 1-based: the first move reads "Hint 1/n".
            result.Steps.Add(Ui("HintLog", $"Hint {idx + 1}/{n}: {label}"));
            // The full sequence as intent, only when every step has cards and a destination.
            if (moves.All(m => m.Destination is not null && m.Cards is { Count: > 0 }))
                result.Steps.Add(Ui("HintMove", ArmJson(moves, pick.ClickTarget)));
            return result;
        }

        // The moves a pick carries: its Moves sequence, else the single Move of its Action.
        private static List<Move> MovesOf(LegalMove pick)
        {
            var ms = (pick.Moves ?? System.Array.Empty<Move>()).Where(m => m is not null).ToList();
            // The non-null Action and Move are guaranteed only by the cache filter; calling this
            // on an unfiltered move can throw.
            return ms.Count > 0 ? ms : new List<Move> { pick.Action!.Move! };
        }

        // Unique destination cells over every move in the pick's sequence: an explicit highlight list
        // if the plugin supplied one, else each move's own Destination.
        private static List<CardLocation> Destinations(LegalMove pick, List<Move> moves)
        {
            IEnumerable<CardLocation?> raw = pick.HighlightCells is { Count: > 0 }
                ? pick.HighlightCells.Where(c => c is not null).Select(c => (CardLocation?)c)
                : moves.Select(m => m.Destination).Where(d => d is not null);
            var seen = new HashSet<string>();
            // Dedup key is container:group:sequence, so two entries for the same cell make one
            // dot.
            return raw.Select(d => d!).Where(c => seen.Add($"{c.ContainerIndex}:{c.GroupIndex}:{c.SequenceIndex}")).ToList();
        }

        private static bool SourceIsHand(BoardContextForMove ctx, CardLocation? src)
        {
            if (src is null || ctx.AllContainers is null) return false;
            foreach (var c in ctx.AllContainers)
            {
                if (c?.Address is null || c.Address.SiteIndex != src.ContainerIndex
                    || c.Address.GroupIndex != src.GroupIndex || c.Address.SequenceIndex != src.SequenceIndex) continue;
                // The first container matching the address decides; its subtype counts as a hand
                // if it contains "hand" in any case.
                return (c.ContainerSubType ?? "").IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return false;
        }

        // True when every listed card sits in the same container (or there is nothing to compare).
        private static bool AllInOneContainer(BoardContextForMove ctx, List<string> guids)
        {
            // Zero or one card can't be spread, so the outline path stays available.
            if (ctx.AllContainers is null || guids.Count <= 1) return true;
            ContainerDto? found = null;
            foreach (var c in ctx.AllContainers)
            {
                if (c?.Cards is not { Count: > 0 }) continue;
                foreach (var card in c.Cards)
                {
                    // A guid's presence is checked by list scan, so the cost grows with board size
                    // times the number of hinted cards.
                    if (!guids.Contains(card.CardGuid)) continue;
                    if (found is null) found = c;
                    else if (!ReferenceEquals(found, c)) return false;
                }
            }
            return true;
        }

        private void AddDotOff(AutoCompleteResult r)
        {
            foreach (var d in _lastDots)
                r.Steps.Add(AutoCompleteStep.MakeUIUpdate(new UIUpdate
                {
                    ComponentType = "LandingDot",
                    ContainerIndex = d.ContainerIndex, GroupIndex = d.GroupIndex, SequenceIndex = d.SequenceIndex,
                    Text = "off"
                }));
            // Cleared even when nothing is added afterward, so an empty-cache click leaves no dots
            // to remember.
            _lastDots = new();
        }

        private static AutoCompleteStep Ui(string componentType, string text) =>
            AutoCompleteStep.MakeUIUpdate(new UIUpdate { ComponentType = componentType, Text = text });

        // "Play <card names>" — the cards of every move in the pick.
        private static string Describe(List<Move> moves) =>
            "Play " + string.Join(", ", moves.SelectMany(m => m.Cards ?? new List<Card>()).Select(c => c.DisplayName).Where(s => !string.IsNullOrEmpty(s)));

        // Intent for the client: the first step at top level, the whole sequence under "moves",
        // and an optional click target.
        private static string ArmJson(List<Move> moves, CardLocation? clickTarget = null)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            // The first step is repeated at top level so a reader that handles single moves needs
            // no sequence support.
            AppendMove(sb, moves[0]);                      // first step at top level
            sb.Append(",\"moves\":[");
            for (var i = 0; i < moves.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('{'); AppendMove(sb, moves[i]); sb.Append('}');
            }
            sb.Append(']');
            if (clickTarget is not null)
                sb.Append(",\"click\":").Append(Loc(clickTarget));
            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendMove(StringBuilder sb, Move move)
        {
            sb.Append("\"cards\":[");
            var cards = move.Cards ?? new List<Card>();
            for (var i = 0; i < cards.Count; i++) { if (i > 0) sb.Append(','); sb.Append('"').Append(cards[i].CardGuid).Append('"'); }
            sb.Append("],\"src\":").Append(Loc(move.Source)).Append(",\"dst\":").Append(Loc(move.Destination));
            // Only the first card's pose and face are sent, and they stand for the whole move.
            var posed = PoseOf(cards.Count > 0 ? cards[0] : null);
            if (posed is not null) sb.Append(",\"pose\":").Append(posed)
                  // The face travels with the pose.
                  .Append(",\"faceUp\":").Append(cards[0].IsFaceUp ? "true" : "false");
        }

        // Authored free-form pose ("ff":{x,y,r}) → pose JSON ("x","y","r") for a move.
        // Null when unreadable.

        private static string? PoseOf(Card? card)
        {
            if (card is null || string.IsNullOrEmpty(card.OtherAttributes) ||
                !card.OtherAttributes.Contains("\"ff\"", StringComparison.Ordinal)) return null;
            try
            {
                var oa = JToken.Parse(card.OtherAttributes) as JObject;
                if (oa?["ff"] is not JObject ff) return null;
                // A missing or non-numeric coordinate reads as 0, e.g. a missing "r" gives
                // rotation 0.
                double Num(string k) => double.TryParse((string?)ff[k], System.Globalization.NumberStyles.Float,
                                               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
                // x and y must be present; only r may be left out.
                if (ff["x"] is null || ff["y"] is null) return null;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Invariant culture keeps the decimal point a '.', so the output stays valid JSON
                // in any locale.
                return "{\"x\":" + Num("x").ToString(inv) + ",\"y\":" + Num("y").ToString(inv) + ",\"r\":" + Num("r").ToString(inv) + "}";
            }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        /// <summary>
        /// A null location is written as all zeros, the same as a real cell at 0:0:0.
        /// </summary>
        private static string Loc(CardLocation? l) =>
            $"{{\"container_index\":{l?.ContainerIndex ?? 0},\"group_index\":{l?.GroupIndex ?? 0},\"sequence_index\":{l?.SequenceIndex ?? 0}}}";
    }
}
