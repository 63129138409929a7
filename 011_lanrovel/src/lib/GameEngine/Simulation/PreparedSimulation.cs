using System;
using System.Collections.Generic;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.ruleengine;

namespace lanrovel.lib.GameEngine.Simulation;

/// <summary>
/// A plugin set loaded and sorted once (PluginSetLoader) into the typed rule lists a rule engine
/// is built from; every game of a run builds its engine from the same lists.
/// </summary>
public sealed class PreparedSimulation
{
    public List<IManipulation> Manipulations { get; } = new();
    public List<ITypedRuleFactory<IContainerConstraint>> ContainerConstraints { get; } = new();
    public List<ITypedRuleFactory<IAutoPlay>> AutoPlays { get; } = new();
    public List<ITypedRuleFactory<IAutoComplete>> AutoCompletes { get; } = new();
    public List<ITypedRuleFactory<IVisualHint>> VisualHints { get; } = new();
    public List<ITypedRuleFactory<ISortHand>> SortHands { get; } = new();
    public List<ITypedRuleFactory<IUiSortHand>> UiSortHands { get; } = new();
    public List<ITypedRuleFactory<IShuffleDeck>> ShuffleDecks { get; } = new();
    public List<ITypedRuleFactory<IDealCards>> DealCards { get; } = new();
    public List<ITypedRuleFactory<IAutoplayAdvisor>> AutoplayAdvisors { get; } = new();
    public List<ITypedRuleFactory<ILegalMoves>> LegalMoves { get; } = new();
    public List<ITypedRuleFactory<ICardMovability>> CardMovability { get; } = new();
    public List<ITypedRuleFactory<ITurnRejectionPolicy>> TurnRejectionPolicies { get; } = new();

    /// <summary>
    /// Makes the game-state updater of the last updater plugin, with its config; null when the set
    /// has none.
    /// </summary>
    public Func<IGameStateUpdater>? MakeGameStateUpdater { get; set; }

    /// <summary>
    /// The options of one rule engine over these rules. Each call makes a fresh game-state updater,
    /// so engines built from one preparation share no game state.
    /// </summary>
    public RuleEngineOptions ToOptions(ISystemUtils systemUtils, IRuleEngineUpdates updates) => new()
    {
        SystemUtils = systemUtils,
        Updates = updates,
        GameStateUpdater = MakeGameStateUpdater?.Invoke(),
        Manipulations = Manipulations,
        ContainerConstraints = ContainerConstraints,
        AutoPlay = AutoPlays,
        AutoComplete = AutoCompletes,
        ShuffleDeck = ShuffleDecks,
        VisualHints = VisualHints,
        SortHand = SortHands,
        DealCards = DealCards,
        AutoplayAdvisors = AutoplayAdvisors,
        LegalMoves = LegalMoves,
        UiSortHand = UiSortHands,
        CardMovability = CardMovability,
        TurnRejectionPolicies = TurnRejectionPolicies,
    };
}
