using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanrovel.plugins.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanrovel.plugins.ruleengine;

/// <summary>
/// Locates the moment each countdown's clock started, from the very turn that declared it — but
/// never assumes that turn still sits at the position where it was first seen.
/// </summary>
/// <remarks>
/// Every client is one connection to the same host game, and each client may see the same turn
/// at a different position in its own ledger. Each client therefore holds the turn and the
/// position at which it saw the declaration, and when resolving it looks for the nearest copy of
/// that same turn around that position: when one is found, that copy's stamp is the start point,
/// and when none is, the start point is <i>unknown</i>.
///
/// The <c>sameTurn</c> callback is the engine's means of recognising a copy of a declaration.
///
/// This type does not decide to start or restart anything; it records where a declaration was
/// first seen and reports the start point it can find for it.
/// </remarks>
internal sealed class TurnTimerAnchors
{
    private readonly Func<IReadOnlyDictionary<string, string>> _publicStates;
    private readonly Func<Rule_Engine_GameTurn, Rule_Engine_GameTurn, bool> _sameTurn;
    private readonly object _gate = new object();

    /// <summary>
    /// The declarations whose clock has begun, in arrival order. Replaced wholesale rather than
    /// mutated, so a reader holding the previous list is unaffected.
    /// </summary>
    private List<Anchor> _running = new List<Anchor>();

    public TurnTimerAnchors(
        Func<IReadOnlyDictionary<string, string>> publicStates,
        Func<Rule_Engine_GameTurn, Rule_Engine_GameTurn, bool> sameTurn)
    {
        _publicStates = publicStates ?? throw new ArgumentNullException(nameof(publicStates));
        _sameTurn = sameTurn ?? throw new ArgumentNullException(nameof(sameTurn));
    }

    /// <summary>
    /// Reads the countdowns currently declared in the public states and anchors each one not yet
    /// running to <paramref name="turn"/> at <paramref name="position"/>. A declaration that is
    /// already running keeps its original turn and position — only its declared values are
    /// refreshed — so restating it does not restart the countdown. Declarations no longer
    /// published are dropped.
    /// </summary>
    public void Observe(Rule_Engine_GameTurn turn, int position)
    {
        // The public states are read before the gate is taken, so the callback never runs while
        // the gate is held.
        var declared = Read(_publicStates());
        lock (_gate)
        {
            var updated = new List<Anchor>(declared.Count);
            foreach (var timer in declared)
            {
                // One running copy per declaration, matched by plugin and key.
                var held = _running.FirstOrDefault(a => a.Timer.Plugin == timer.Plugin && a.Timer.Key == timer.Key);
                // A with-expression copies Position and Turn, so restating a running declaration
                // only refreshes its values.
                updated.Add(held is null
                    ? new Anchor(timer, position, turn)
                    : held with { Timer = timer });
            }
            // The list is swapped in one assignment; Resolve may still be holding the old list and
            // read it without the gate.
            _running = updated;
        }
    }

    /// <summary>Forgets every started declaration — used when the engine resets, since its
    /// positions and timestamps no longer address the stream they described.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _running = new List<Anchor>();
        }
    }

    /// <summary>
    /// Resolves each started declaration against the ledger (see <see cref="StartOf"/>), oldest
    /// first. A declaration whose start point cannot be located is returned without one.
    /// </summary>
    public List<TurnTimer> Resolve(TurnLedger ledger)
    {
        List<Anchor> held;
        lock (_gate)
        {
            // Only the reference is taken under the gate. Walking it afterwards is safe because
            // lists are replaced and never changed in place.
            held = _running;
        }
        return held.Select(a => new TurnTimer(
            a.Timer.Plugin, a.Timer.Key, a.Timer.Run, a.Timer.Args, a.Timer.Seconds, a.Timer.Seat,
            StartOf(a, ledger))).ToList();
    }

    /// <summary>
    /// The start point of one declaration: the timestamp, in UTC, of the nearest copy of its
    /// declaring turn in the ledger, searching outward from the position at which it was anchored
    /// (at each distance the copy ahead is tried before the one behind). An unspecified-kind stamp
    /// is taken as UTC.
    ///
    /// Null when no copy of the declaration can be found, or when the copy found carries no
    /// timestamp.
    /// </summary>
    private DateTime? StartOf(Anchor a, TurnLedger ledger)
    {
        // Out-of-range indexes count as no match, so the search can step past either end of the
        // ledger.
        bool Is(int i) => i >= 0 && i < ledger.Count && _sameTurn(a.Turn, ledger[i]);

        // With Position 5 the order is 5, 6, 4, 7, 3, and so on. Offsets run until the farther end
        // of the ledger is reached, which covers every index whatever the anchor position.
        for (var offset = 0; offset <= Math.Max(a.Position, ledger.Count - 1 - a.Position); offset++)
        {
            var near = Is(a.Position + offset) ? a.Position + offset
                : Is(a.Position - offset) ? a.Position - offset
                : -1;
            if (near >= 0)
            {
                // A Local stamp is converted to UTC and an Unspecified one is relabelled without
                // shifting, so two clients reading the same stamp get the same instant.
                return ledger[near].Timestamp is DateTime stamped
                    ? stamped.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(stamped, DateTimeKind.Utc) : stamped.ToUniversalTime()
                    : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Every countdown declared in a set of public states, in a deterministic order: plugins
    /// ordinally by name, timers in the order each plugin lists them.
    /// </summary>
    internal static List<TurnTimerDeclaration> Read(IReadOnlyDictionary<string, string> publicStates)
    {
        var declared = new List<TurnTimerDeclaration>();
        if (publicStates is null) return declared;

        // Ordinal ordering makes the result the same on every client, whatever order the
        // dictionary gives.
        foreach (var (plugin, json) in publicStates.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            JObject root;
            try
            {
                // Dates are left as strings, so values read back exactly as they were written.
                using var reader = new JsonTextReader(new StringReader(json ?? ""))
                {
                    DateParseHandling = DateParseHandling.None,
                };
                // A root that is valid JSON but not an object becomes null here. Prop then returns
                // null, so the plugin is skipped at the next check.
                root = JToken.ReadFrom(reader) as JObject;
            }
            catch (JsonException)
            {
                continue;
            }

            var statuses = Prop(Prop(root, "status") as JObject, "timers") as JArray;
            if (statuses is null) continue;

            foreach (var timer in statuses.OfType<JObject>())
            {
                var run = Str(Prop(timer, "run"));
                var key = Str(Prop(timer, "key"));
                // Run and key are both required; a null, missing or empty value drops the
                // declaration.
                if (run.Length == 0 || key.Length == 0) continue;

                // A key declared twice by the same plugin keeps only its first occurrence.
                if (declared.Any(t => t.Plugin == plugin && t.Key == key)) continue;

                var seconds = Prop(timer, "seconds");
                // Only a JSON integer is accepted. "30" as a string, or 30.5, drops the
                // declaration.
                if (seconds is null || seconds.Type != JTokenType.Integer) continue;
                // A run too vast for an int (or a seat too vast for an int) discards the
                // declaration — it is not clamped.
                long wire = seconds.Value<long>();
                if (wire < 1 || wire > int.MaxValue) continue;

                // Seat 0 stands for a seat that was absent or null. An explicit seat must be at
                // least 1.
                var seat = 0;
                var seatToken = Prop(timer, "seat");
                if (seatToken is not null && seatToken.Type != JTokenType.Null)
                {
                    if (seatToken.Type != JTokenType.Integer)
                        continue; // malformed — the record is discarded, never defaulted to seat 0
                    wire = seatToken.Value<long>();
                    if (wire < 1 || wire > int.MaxValue)
                        continue;
                    seat = (int)wire;
                }

                var args = new Dictionary<string, string>(StringComparer.Ordinal);
                if (Prop(timer, "args") is JObject argsObject)
                {
                    foreach (var arg in argsObject.Properties())
                    {
                        // A null argument is left out rather than turned into an empty string.
                        if (arg.Value.Type != JTokenType.Null) args[arg.Name] = Str(arg.Value);
                    }
                }

                // The cast is within range because seconds passed the 1 to int.MaxValue check
                // above. Seconds is read again from its token because wire may now hold the seat.
                declared.Add(new TurnTimerDeclaration(plugin, key, run, args, (int)seconds.Value<long>(), seat));
            }
        }
        return declared;
    }

    /// <summary>Case-insensitive property lookup (value serializers render JsonProperty names
    /// PascalCased over lowercase JS keys).</summary>
    private static JToken Prop(JObject o, string name) => o?.Properties()
        .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>Strings round-trip verbatim; other values render as compact JSON.</summary>
    private static string Str(JToken t) => t is null || t.Type == JTokenType.Null ? ""
        : t.Type == JTokenType.String ? t.Value<string>() ?? ""
        : t.ToString(Formatting.None);

    /// <summary>One started declaration, the turn that was observed with it and the client's own
    /// depth in the stream at that point.</summary>
    private sealed record Anchor(TurnTimerDeclaration Timer, int Position, Rule_Engine_GameTurn Turn);
}
