using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using BGUI = lanrovel.shared.BGUI;


/// <summary>
/// Discovered plugin factories for the running game, grouped by plugin interface, plus the
/// playfield-filtered subsets used for dispatch.
/// </summary>
internal sealed class PluginRoster
{
    private List<ITypedRuleFactory<ITurnRejectionPolicy>>? _playfieldTurnRejectionPolicies;

    /// <summary>
    /// Which plugins playfield dispatch uses (<c>IAutoComplete</c>, <c>IAutoplayAdvisor</c>,
    /// <c>ILegalMoves</c>, <c>ITurnRejectionPolicy</c>). Set by <see cref="ApplyPlayfieldFilter"/> from
    /// <c>EnabledPlugins</c> on the state's containers AND from each sparse-grid container's descriptor
    /// (any plugin mentioned by descriptor.defaultPlugins or a CellOverride.plugins is enabled).
    /// </summary>
    public List<ITypedRuleFactory<IAutoComplete>> PlayfieldAutoComplete { get; private set; } = [];

    public List<ITypedRuleFactory<IAutoplayAdvisor>> PlayfieldAutoplayAdvisors { get; private set; } = [];

    public List<ITypedRuleFactory<ILegalMoves>> PlayfieldLegalMoves { get; private set; } = [];

    /// <summary>
    /// Until ApplyPlayfieldFilter runs, this lazily copies the full policy list; the other
    /// Playfield lists start empty instead.
    /// </summary>
    public List<ITypedRuleFactory<ITurnRejectionPolicy>> PlayfieldTurnRejectionPolicies =>
        _playfieldTurnRejectionPolicies ??= TurnRejectionPolicies.ToList();

    /// <summary>
    /// Also accepts sparse-grid container info so that the allow-list can be derived straight from the
    /// GridRuntime's descriptor (defaultPlugins + per-cell overrides) when EnabledPlugins props are
    /// not present. When nothing is declared, the full lists are kept.
    /// </summary>
    public string ApplyPlayfieldFilter(IEnumerable<ContainerDto>? containers,
        IEnumerable<GridRuntime>? gridRuntimes = null)
    {
        // Names from container props and grid descriptors are merged after PluginKey.ToKey, so
        // spelling variants that map to one key count once.
        var declared = new HashSet<string>();

        if (containers != null)
            foreach (var c in containers)
                if (c.Props != null && c.Props.TryGetValue("EnabledPlugins", out var rawJson))
                    try
                    {
                        var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(rawJson);
                        if (list != null)
                            foreach (var name in list)
                                declared.Add(BGUI.PluginKey.ToKey(name));
                    }
                    catch
                    {
                        // Malformed JSON — skip
                    }

        if (gridRuntimes != null)
            foreach (var grt in gridRuntimes)
            {
                // Null runtimes and runtimes without a descriptor are skipped rather than failing
                // the whole filter.
                var desc = grt?.Descriptor;
                if (desc == null) continue;
                foreach (var p in desc.DefaultPlugins ?? [])
                    declared.Add(BGUI.PluginKey.ToKey(p));
                foreach (var ov in desc.Overrides ?? [])
                foreach (var p in ov.Plugins ?? [])
                    declared.Add(BGUI.PluginKey.ToKey(p));
            }

        // Any declared name switches to allow-list mode; a name matching no factory yields an
        // empty list, not the full one.
        if (declared.Count > 0)
        {
            PlayfieldAutoComplete = Filter(AutoComplete, declared);
            PlayfieldAutoplayAdvisors = Filter(AutoplayAdvisors, declared);
            PlayfieldLegalMoves = Filter(LegalMoves, declared);
            _playfieldTurnRejectionPolicies = Filter(TurnRejectionPolicies, declared);
            // The returned text is a summary for logging; nothing here writes it.
            return $"[PluginFilter] Playfield declares {declared.Count} plugin(s): [{string.Join(", ", declared)}]. " +
                   $"Filtered {AutoComplete.Count} → {PlayfieldAutoComplete.Count} IAutoComplete, " +
                   $"{AutoplayAdvisors.Count} → {PlayfieldAutoplayAdvisors.Count} IAutoplayAdvisor, " +
                   $"{LegalMoves.Count} → {PlayfieldLegalMoves.Count} ILegalMoves, " +
                   $"{TurnRejectionPolicies.Count} → {_playfieldTurnRejectionPolicies.Count} ITurnRejectionPolicy.";
        }

        // With nothing declared, every factory stays enabled; fresh copies keep later edits to the
        // full lists apart.
        PlayfieldAutoComplete = AutoComplete.ToList();
        PlayfieldAutoplayAdvisors = AutoplayAdvisors.ToList();
        PlayfieldLegalMoves = LegalMoves.ToList();
        _playfieldTurnRejectionPolicies = TurnRejectionPolicies.ToList();
        return $"[PluginFilter] No EnabledPlugins found on any container. " +
               $"Keeping all {AutoComplete.Count} IAutoComplete, {AutoplayAdvisors.Count} IAutoplayAdvisor, " +
               $"{LegalMoves.Count} ILegalMoves.";
    }

    private static List<ITypedRuleFactory<T>> Filter<T>(
        List<ITypedRuleFactory<T>> full, HashSet<string> names) where T : class
    {
        var result = new List<ITypedRuleFactory<T>>();
        foreach (var f in full)
            if (names.Contains(BGUI.PluginKey.ToKey(f.Name)))
                result.Add(f);
        return result;
    }

    // Each group holds the rule factories of one plugin interface.
    public List<ITypedRuleFactory<IContainerConstraint>> ContainerConstraints { get; init; } = [];
    public List<ITypedRuleFactory<IAutoPlay>> AutoPlay { get; init; } = [];
    public List<ITypedRuleFactory<IAutoComplete>> AutoComplete { get; init; } = [];
    public List<ITypedRuleFactory<IShuffleDeck>> ShuffleDeck { get; init; } = [];
    public List<ITypedRuleFactory<IVisualHint>> VisualHints { get; init; } = [];
    public List<ITypedRuleFactory<ISortHand>> SortHand { get; init; } = [];
    public List<ITypedRuleFactory<IDealCards>> DealCards { get; init; } = [];
    public List<ITypedRuleFactory<IAutoplayAdvisor>> AutoplayAdvisors { get; init; } = [];
    public List<ITypedRuleFactory<ILegalMoves>> LegalMoves { get; init; } = [];
    public List<ITypedRuleFactory<IUiSortHand>> UiSortHand { get; init; } = [];
    public List<ITypedRuleFactory<ICardMovability>> CardMovability { get; init; } = [];
    public List<ITypedRuleFactory<ITurnRejectionPolicy>> TurnRejectionPolicies { get; init; } = [];
}
