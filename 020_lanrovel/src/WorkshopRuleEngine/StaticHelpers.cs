/*
 * Decides whether moving cards from one location to another would satisfy the container constraint
 * plugins named by the destination. IsMoveValid finds both containers and copies them. It performs
 * the move on the copies through CardLocationHelper, then hands the resulting destination and a
 * board context to IsValidContainer. IsValidContainer gets the named plugins from
 * ConstraintInstancesFor and runs each matching factory's constraint until one rejects. Those
 * names come either from a "RuleInstances" JSON list or from an "EnabledPlugins" name list whose
 * settings ConstraintConfigFor gathers from prefixed props.
 */
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using lanrovel.plugins.stateupdater;
using BGUI = lanrovel.shared.BGUI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorkshopRuleEngine
{
    internal static class StaticHelpers
    {
        public static bool IsMoveValid(
            List<Card> cardsToMove,
            CardLocation source,
            ContainerAddress destination,
            List<ContainerDto> containers,
            List<ITypedRuleFactory<IContainerConstraint>> enabledPlugins,
            List<MoveBase>? moveHistory = null,
            ISystemUtils? systemUtils = null)
        {
            // This overload returns only the verdict: it discards the reason and passes no board
            // context.
            string? _;
            return IsMoveValid(cardsToMove, source, destination, containers,
                enabledPlugins, out _, moveHistory, systemUtils, context: null);
        }

        public static bool IsMoveValid(
            List<Card> cardsToMove,
            CardLocation source,
            ContainerAddress destination,
            List<ContainerDto> containers,
            List<ITypedRuleFactory<IContainerConstraint>> enabledPlugins,
            out string? rejectReason,
            List<MoveBase>? moveHistory = null,
            ISystemUtils? systemUtils = null,
            // Board context of the real move; its turn data is carried into
            // the evaluation, and its history is used when no moveHistory is
            // given.
            BoardContextForMove? context = null)
        {
            // The reason stays null for every failure except a constraint rejection: null cards, a
            // container that cannot be found, or a move the helper refuses.
            rejectReason = null;
            if (cardsToMove == null)
            {
                return false;
            }

            // The destination address carries no card position, so CardIndex 0 is used both to
            // find the container and as the move target.
            CardLocation destinationLocation = new CardLocation
            {
                ComponentType = destination.ComponentType,
                ContainerIndex = destination.SiteIndex,
                GroupIndex = destination.GroupIndex,
                SequenceIndex = destination.SequenceIndex,
                CardIndex = 0
            };

            ContainerDto? sourceContainer =
                CardLocationHelper.CoreFindContainerByLocation(containers, source);
            ContainerDto? destinationContainer =
                CardLocationHelper.CoreFindContainerByLocation(containers, destinationLocation);

            if (sourceContainer == null || destinationContainer == null)
            {
                return false;
            }

            // The count is taken before the simulated move and stored as text under
            // "OriginalCardCount" in the copied props. A constraint can then compare, say, 3 cards
            // before with 5 after, while the passed destination's props stay unchanged.
            int originalCardCount = destinationContainer.Cards.Count;

            var originalCountProps = new Dictionary<string, string>(destinationContainer.Props)
            {
                ["OriginalCardCount"] = originalCardCount.ToString()
            };

            // CoreMoveCards gets only these two copies, built with new card lists and props
            // dictionaries, so the lists passed in are not moved.
            var simulatedContainers = new List<ContainerDto>
            {
                new ContainerDto(
                    sourceContainer.ContainerId,
                    sourceContainer.ContainerType,
                    sourceContainer.ContainerSubType,
                    sourceContainer.Address,
                    sourceContainer.Cards.ToList(),
                    new Dictionary<string, string>(sourceContainer.Props)),
                new ContainerDto(
                    destinationContainer.ContainerId,
                    destinationContainer.ContainerType,
                    destinationContainer.ContainerSubType,
                    destinationContainer.Address,
                    destinationContainer.Cards.ToList(),
                    originalCountProps)
            };

            if (!CardLocationHelper.CoreMoveCards(simulatedContainers, cardsToMove, source, destinationLocation))
            {
                return false;
            }

            var simulatedDestination = CardLocationHelper.CoreFindContainerByLocation(simulatedContainers, destinationLocation);

            var movesMade = new List<(CardLocation source, Card card)>();
            foreach (Card card in cardsToMove)
            {
                movesMade.Add((source, card));
            }

            // Without a context, the evaluation sees an empty history, turn count 0, null turn,
            // label and grid data, and local player -1. With a context, its turn data is reused,
            // and an explicit moveHistory still takes precedence over its history. In both cases
            // the context holds the unsimulated containers.
            BoardContextForMove boardContext = context == null
                ? new BoardContextForMove(
                    containers,
                    movesMade,
                    moveHistory ?? new List<MoveBase>(),
                    0,
                    null,
                    null,
                    -1,
                    null)
                : new BoardContextForMove(
                    containers,
                    movesMade,
                    moveHistory ?? context.MoveHistory,
                    context.ValidatedTurnCount,
                    context.GameTurns,
                    context.LabelValues,
                    context.LocalPlayerIndex,
                    context.GridRuntimes);

            if (simulatedDestination == null)
            {
                return false;
            }

            if (!IsValidContainer(simulatedDestination, enabledPlugins, boardContext, out rejectReason, systemUtils))
            {
                return false;
            }

            return true;
        }

        private static bool IsValidContainer(
            ContainerDto container,
            List<ITypedRuleFactory<IContainerConstraint>>? constraintFactories,
            BoardContextForMove boardContext,
            out string? rejectReason,
            ISystemUtils? systemUtils = null)
        {
            rejectReason = null;
            // A null factory list means no constraint is checked and the container is accepted.
            if (constraintFactories == null)
            {
                return true;
            }

            // A plugin named by the container with no matching factory is skipped and never
            // rejects. Factory names are compared with entry names after both go through
            // PluginKey.ToKey, and a matching factory runs once per entry with that entry's
            // config.
            foreach ((string entryName, PluginConfig entryConfig) in ConstraintInstancesFor(container))
            {
                foreach (ITypedRuleFactory<IContainerConstraint> constraintFactory in constraintFactories)
                {
                    if (BGUI.PluginKey.ToKey(constraintFactory.Name) != BGUI.PluginKey.ToKey(entryName))
                    {
                        continue;
                    }

                    // A new instance is created for each check, and exceptions from CreateInstance
                    // or IsValidContainer are not caught.
                    IContainerConstraint constraint = constraintFactory.CreateInstance(entryConfig);
                    if (!constraint.IsValidContainer(container, boardContext))
                    {
                        try
                        {
                            rejectReason = constraint.InvalidReason(container);
                        }
                        catch
                        {
                            // A plugin throwing while explaining the rejection
                            // leaves the move rejected without a reason.
                            rejectReason = null;
                        }
                        // The first failing constraint ends the search, so later plugins are not
                        // consulted.
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing is parsed until the caller enumerates.
        /// "RuleInstances" takes priority whenever it parses to a list, even an empty one, and then
        /// "EnabledPlugins" is never read. Malformed JSON or a JSON null there falls through to
        /// "EnabledPlugins".
        /// </summary>
        public static IEnumerable<(string PluginName, PluginConfig Config)> ConstraintInstancesFor(ContainerDto container)
        {
            if (container.Props == null)
            {
                yield break;
            }

            if (container.Props.TryGetValue("RuleInstances", out string? ruleInstancesJson)
                && !string.IsNullOrEmpty(ruleInstancesJson))
            {
                List<RuleInstanceDto>? entries = null;
                try
                {
                    entries = JsonConvert.DeserializeObject<List<RuleInstanceDto>>(ruleInstancesJson);
                }
                catch
                {
                    entries = null;
                }
                if (entries != null)
                {
                    foreach (var e in entries)
                    {
                        // Entries without a plugin name are dropped, and a plugin listed more than
                        // once is yielded once per entry with that entry's config.
                        if (e != null && !string.IsNullOrEmpty(e.Plugin))
                        {
                            var dict = new Dictionary<string, object>();
                            if (e.Config != null)
                            {
                                foreach (var kvp in e.Config)
                                {
                                    dict[kvp.Key] = kvp.Value;
                                }
                            }
                            // An absent or empty config maps to PluginConfig.Empty; otherwise the
                            // string values are stored as objects.
                            var cfg = dict.Count == 0 ? PluginConfig.Empty : new PluginConfig(dict);
                            yield return (e.Plugin, cfg);
                        }
                    }
                    yield break;
                }
            }

            if (container.Props.TryGetValue("EnabledPlugins", out string? json) && json != null)
            {
                // Unlike the rule-instance parse, this deserialization is not guarded, so
                // malformed JSON throws while the sequence is being enumerated.
                List<string>? names = JsonConvert.DeserializeObject<List<string>>(json);
                if (names == null)
                {
                    yield break;
                }
                foreach (string name in names)
                {
                    yield return (name, ConstraintConfigFor(container, name));
                }
            }
        }

        /// <summary>
        /// Collects props whose keys start with "pluginConfig:&lt;name&gt;:", compared ordinally
        /// against the exact plugin name. For plugin "Stack", a prop "pluginConfig:Stack:max" = "4"
        /// yields {"max": "4"}, with values kept as strings. With no match, PluginConfig.Empty is
        /// returned.
        /// </summary>
        public static PluginConfig ConstraintConfigFor(ContainerDto container, string pluginName)
        {
            if (container.Props == null)
            {
                return PluginConfig.Empty;
            }

            string prefix = $"pluginConfig:{pluginName}:";
            Dictionary<string, object>? dict = null;
            foreach (KeyValuePair<string, string> kvp in container.Props)
            {
                if (kvp.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    (dict ??= new Dictionary<string, object>())[kvp.Key[prefix.Length..]] = kvp.Value;
                }
            }
            return dict != null ? new PluginConfig(dict) : PluginConfig.Empty;
        }

        /// <summary>
        /// Describes one "RuleInstances" element, whose JSON keys are the lowercase "id", "plugin"
        /// and "config", with config read as string pairs.
        /// </summary>
        internal sealed class RuleInstanceDto
        {
            [JsonProperty("id")]
            public string? Id { get; set; }

            [JsonProperty("plugin")]
            public string? Plugin { get; set; }

            [JsonProperty("config")]
            public Dictionary<string, string>? Config { get; set; }
        }
    }
}
