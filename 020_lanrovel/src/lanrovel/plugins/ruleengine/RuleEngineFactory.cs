/*
 * Builds the rule engine from one options object. The services and the updater are passed through
 * as they are. The manipulations are copied into a new collection. The twelve typed rule-factory
 * lists are grouped into a `PluginRoster` under matching names. Every list defaults to empty, so a
 * caller sets only the kinds it has.
 */
using lanrovel.plugins.interfaces;

namespace lanrovel.plugins.ruleengine;

public static class RuleEngineFactory
{
    public static IRuleEngine Create(RuleEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The spread builds a fresh collection from the manipulations list.
        return new global::RuleEngineImpl(
            options.SystemUtils,
            options.Updates,
            [.. options.Manipulations],
            options.GameStateUpdater,
            new global::PluginRoster
            {
                // The factory lists themselves are handed to the roster here rather than copied.
                ContainerConstraints = options.ContainerConstraints,
                AutoPlay = options.AutoPlay,
                AutoComplete = options.AutoComplete,
                ShuffleDeck = options.ShuffleDeck,
                VisualHints = options.VisualHints,
                SortHand = options.SortHand,
                DealCards = options.DealCards,
                AutoplayAdvisors = options.AutoplayAdvisors,
                LegalMoves = options.LegalMoves,
                UiSortHand = options.UiSortHand,
                CardMovability = options.CardMovability,
                TurnRejectionPolicies = options.TurnRejectionPolicies
            }
        );
    }
}

/// <summary>
/// Named inputs for constructing the current ruleset.
/// </summary>
public sealed class RuleEngineOptions
{
    /// <summary>
    /// `required` makes any initializer that omits this, or `Updates`, fail to compile.
    /// </summary>
    public required ISystemUtils SystemUtils { get; init; }

    public required IRuleEngineUpdates Updates { get; init; }

    /// <summary>
    /// Optional, and it is passed on even when null.
    /// </summary>
    public IGameStateUpdater? GameStateUpdater { get; init; }

    public List<IManipulation> Manipulations { get; init; } = [];

    /// <summary>
    /// An unset kind stays an empty list, so it contributes no factories rather than a null.
    /// </summary>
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
