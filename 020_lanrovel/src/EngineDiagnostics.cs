/*
 * Builds diagnostic text about the live game state for logs. The state is read through a delegate
 * on each call, so every result reflects the snapshot current at that moment. SnapshotState gives
 * a short readable summary of hands, the trick pad, stock, discard and a few labels. StateDigest
 * reduces every container's card placement and face-up flags to two FNV-1a hashes plus counts, and
 * StateCensus puts that digest in front of a per-container listing. Both walk containers in the
 * same sorted order, so identical states yield identical text. The state builders catch exceptions
 * and return an error-prefixed string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

/// <summary>
/// Decision-context + state-digest diagnostics.
/// </summary>
internal sealed class EngineDiagnostics
{
    private readonly Func<StateV2> _state;
    private readonly EngineLabelStore _labels;
    private readonly SeatRoster _seats;
    private readonly TurnLedger _ledger;
    private readonly ISystemUtils _systemUtils;

    /// <summary>
    /// Any null dependency throws ArgumentNullException, so later members can use the fields
    /// without null checks.
    /// </summary>
    public EngineDiagnostics(Func<StateV2> state, EngineLabelStore labels, SeatRoster seats, TurnLedger ledger, ISystemUtils systemUtils)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _labels = labels ?? throw new ArgumentNullException(nameof(labels));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
    }

    // Diagnostic failures go to the plugin SDK log rather than the console.
    private void LogWarning(string message,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0) => _systemUtils.LogConsolePrintWithCaller(
            message, 2,
            memberName, filePath, lineNumber, _seats.MyLoggingName());

    /// <summary>
    /// A null uid compares as not longer than 12 and becomes "?"; a 20-char uid yields its first 12
    /// chars, while 12 or fewer pass through unchanged.
    /// </summary>
    public string ShortUid(string uid) => uid?.Length > 12 ? uid[..12] : uid ?? "?";

    public string ShortPayload(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return "";
        try
        {
            // Truncation happens before the replacements, so a 300-char payload becomes 247 chars
            // plus "...", exactly 250. Newlines turn into spaces and double quotes into single
            // quotes, keeping the value on one log line.
            string oneLine = (payload.Length > 250 ? payload[..247] + "..." : payload).Replace("\n", " ").Replace("\"", "'");
            return oneLine;
        }
        catch { return payload[..Math.Min(80, payload.Length)]; }
    }

    public string SnapshotState()
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append($"validatedTurns={_ledger.Count}");
            var state = _state();
            if (state?.Containers != null)
            {
                var hands = new List<string>();
                // Only sites 1 to 4 are scanned. A missing hand or a null card list reports -1,
                // which keeps absence distinct from an empty hand (0).
                for (int site = 1; site <= 4; site++)
                {
                    var hand = state.Containers.FirstOrDefault((ContainerDto c) => c.ContainerType == "LandingPad" && c.ContainerSubType == "Hand" && c.Address.SiteIndex == site);
                    hands.Add($"P{site}={hand?.Cards?.Count ?? -1}");
                }
                sb.Append($" hands=[{string.Join(",", hands)}]");
                // The container at site 0, group 2 is reported as the trick, and a missing one
                // counts as 0 rather than -1. Listed card ids are cut to 8 chars, and a null guid
                // shows as "?".
                var pad1 = state.Containers.FirstOrDefault(static (ContainerDto c) => c.Address.GroupIndex == 2 && c.Address.SiteIndex == 0);
                int trick = pad1?.Cards?.Count ?? 0;
                sb.Append($" trick={trick}");
                if (trick > 0 && pad1 != null)
                {
                    var ids = pad1.Cards.Select(static (Card c) => c.CardGuid?[..Math.Min(8, c.CardGuid?.Length ?? 0)] ?? "?");
                    sb.Append($"[{string.Join(",", ids)}]");
                }
                // The first StockPile at any site is used, while discard is the container at site
                // 0, group 1; either one missing reports -1.
                var stock = state.Containers.FirstOrDefault(static (ContainerDto c) => c.ContainerSubType == "StockPile");
                var waste = state.Containers.FirstOrDefault(static (ContainerDto c) => c.Address.GroupIndex == 1 && c.Address.SiteIndex == 0);
                sb.Append($" stock={stock?.Cards?.Count ?? -1} discard={waste?.Cards?.Count ?? -1}");
            }
            sb.Append(" labels=[");
            // Only these label keys are printed, and each only when present in the live store.
            // Absent labels are simply left out, and a trailing comma can remain before "]".
            if (_labels.Live.TryGetValue("5:0", out string whose)) sb.Append($"whose='{whose}',");
            for (int p = 1; p <= 4; p++) if (_labels.Live.TryGetValue($"8:{p}", out string sc)) sb.Append($"P{p}score={sc},");
            if (_labels.Live.TryGetValue("12:0", out string dir)) sb.Append($"dir={dir}");
            sb.Append("]");
            return sb.ToString();
        }
        catch (Exception e) { return "snapshot-error: " + e.Message; }
    }

    // ---- state shape / digest (the map of what actually moved) ---------------------
    //
    // Digest key = "loc=x8 face=x8 cards=n containers=n": card locations and face-up flags are
    // hashed separately with FNV-1a over containers in a stable order. The census appends each
    // container as id@address(cardCount)[guids].
    public string StateDigest()
    {
        try
        {
            var state = _state();
            // A missing state returns fixed text with -1 counts instead of hashing empty input.
            if (state?.Containers == null) return "loc=no-state face=no-state cards=-1 containers=-1";
            var locationText = new StringBuilder();
            var faceText = new StringBuilder();
            int cards = 0;
            int containers = 0;
            foreach (var container in ContainersInDigestOrder())
            {
                containers++;
                // Each container writes its address and a colon, then every card guid followed by
                // a comma. Both texts close each container with ';', so empty containers still
                // affect the hash and cards cannot shift unnoticed between containers. For
                // example, a face-up card followed by an empty container gives face text "1;;".
                locationText.Append(container.Address.ComponentType).Append('-').Append(container.Address.SiteIndex).Append('-').Append(container.Address.GroupIndex).Append('-').Append(container.Address.SequenceIndex).Append(':');
                foreach (var card in container.Cards ?? new List<Card>())
                {
                    cards++;
                    locationText.Append(card?.CardGuid ?? "?").Append(',');
                    faceText.Append(card != null && card.IsFaceUp ? '1' : '0');
                }
                locationText.Append(';');
                faceText.Append(';');
            }
            // Each hash is printed as 8 lowercase hex digits.
            uint location = Fnv1a32(locationText.ToString());
            uint face = Fnv1a32(faceText.ToString());
            return $"loc={location:x8} face={face:x8} cards={cards} containers={containers}";
        }
        catch (Exception e)
        {
            return "digest-error: " + e.Message;
        }
    }

    public string StateCensus()
    {
        try
        {
            var state = _state();
            if (state?.Containers == null) return "no-state";
            var census = new StringBuilder();
            census.Append(StateDigest());
            foreach (var container in ContainersInDigestOrder())
            {
                // Each entry is id@component-site-group-sequence(count)[guids], with count -1 when
                // the card list is null.
                census.Append(" | ").Append(container.ContainerId ?? "?").Append('@').Append(container.Address.ComponentType).Append('-').Append(container.Address.SiteIndex).Append('-').Append(container.Address.GroupIndex).Append('-').Append(container.Address.SequenceIndex).Append('(').Append(container.Cards?.Count ?? -1).Append(")[").Append(string.Join(",", (container.Cards ?? new List<Card>()).Select(static (Card card) => card?.CardGuid ?? "?"))).Append(']');
            }
            return census.ToString();
        }
        catch (Exception e)
        {
            return "census-error: " + e.Message;
        }
    }

    public void TraceStateDigest(string origin, int turnIndex)
    {
        // The trace goes to the console; if building it throws, a warning goes through LogWarning
        // instead.
        try { Console.WriteLine($"[STATE_DIGEST] turn[{turnIndex}] origin={origin} user={ShortUid(_seats.MyUid)} {StateDigest()}"); }
        catch (Exception e) { LogWarning($"[STATE_DIGEST] turn[{turnIndex}] origin={origin} could not be traced: {e.Message}"); }
    }

    /// <summary>
    /// This is 32-bit FNV-1a using the standard offset basis and prime. Each UTF-16 char is XORed
    /// in, then the hash is multiplied, wrapping modulo 2^32.
    /// </summary>
    private static uint Fnv1a32(string s)
    {
        uint h = 2166136261u;
        foreach (char c in s)
        {
            h ^= c;
            h *= 16777619u;
        }
        return h;
    }

    /// <summary>
    /// Containers in a stable component/site/group/sequence/id order for digesting.
    /// </summary>
    private List<ContainerDto> ContainersInDigestOrder()
    {
        // Ties are broken by container id, with null treated as "". A missing state yields an
        // empty list.
        return (_state()?.Containers ?? new List<ContainerDto>())
            .OrderBy(static (ContainerDto c) => c.Address.ComponentType).ThenBy(static (ContainerDto c) => c.Address.SiteIndex).ThenBy(static (ContainerDto c) => c.Address.GroupIndex).ThenBy(static (ContainerDto c) => c.Address.SequenceIndex).ThenBy(static (ContainerDto c) => c.ContainerId ?? "").ToList();
    }
}
