/*
 * Sorts a hand pile with one of several injected sort rules, each published under a fresh GUID.
 * ExecuteFunction reads the hand at the given landing pad, lets the chosen rule produce an
 * ordering, and compares it card by card with the current order. Only when something differs does
 * UpdateHandWithSortedCards rewrite the pile and report a SHUFFLE move from the hand to itself.
 * Both methods catch exceptions, log them and return false, and the host set by
 * InitializeFromPlugin must be present first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;

namespace lanrovel.plugins.manipulators
{
    internal class SortHandManipulation : IManipulation
    {
        private readonly Dictionary<string, ITypedRuleFactory<ISortHand>> _sortHandMethodDict;
        private readonly List<ManipulationFunction> _functions;
        private ISortHandManipulatorHost? _host;

        private ISortHandManipulatorHost RequireHost() => _host
            ?? throw new InvalidOperationException("SortHandManipulation not initialized; InitializeFromPlugin must be called");

        public SortHandManipulation(List<ITypedRuleFactory<ISortHand>> sortHandFactories)
        {
            _sortHandMethodDict = new Dictionary<string, ITypedRuleFactory<ISortHand>>();
            _functions = new List<ManipulationFunction>();
            foreach (var sortHandFactory in sortHandFactories)
            {
                var uid = Guid.NewGuid().ToString();
                _sortHandMethodDict[uid] = sortHandFactory;
                _functions.Add(new ManipulationFunction
                {
                    UID = uid,
                    Name = sortHandFactory.Name,
                    Requirements = new List<string> { "Requires RIGHTCLICK action", "Requires Hand landing pad", "Requires cards in hand" },
                    ManipulationType = nameof(SortHandParameters)
                });
            }
        }

        void IManipulation.InitializeFromPlugin(ISortHandManipulatorHost host)
        {
            _host = host;
        }

        List<ManipulationFunction> IManipulation.GetFunctions()
        {
            // Returns the stored list itself, not a copy.
            return _functions;
        }

        Task<bool> IManipulation.ExecuteFunction(ManipulationCommand command, PluginConfig config)
        {
            // Check if parameters are of the expected type for this manipulation
            if (command.Parameters is not SortHandParameters parameters)
            {
                // A wrong parameter type is refused before anything is logged.
                return Task.FromResult(false);
            }

            RequireHost().LogDebug($"[SortHandBySuit] Starting hand sort by suit for Container:{parameters.targetContainerIndex}, Group:{parameters.targetGroupIndex}, Sequence:{parameters.targetSequenceIndex}");

            try
            {
                // The same location is used for the read here and for the later rewrite and move,
                // so the update lands on the pile that was compared.
                CardLocation handLocation = new()
                {
                    ComponentType = (int)ComponentType.LandingPad,
                    ContainerIndex = parameters.targetContainerIndex,
                    GroupIndex = parameters.targetGroupIndex,
                    SequenceIndex = parameters.targetSequenceIndex,
                    CardIndex = -1
                };
                var hand = RequireHost().GetPile(handLocation);
                // An empty hand counts as success: there is nothing to sort, so no rule runs and
                // no move is sent.
                if (hand.Count == 0)
                {
                    RequireHost().LogDebug("[SortHandBySuit] No cards found in hand");
                    return Task.FromResult(true);
                }

                RequireHost().LogDebug($"[SortHandBySuit] Found {hand.Count} cards in hand");

                List<Card> sortedCards;
                if (_sortHandMethodDict.TryGetValue(command.FunctionUID, out var factory))
                {
                    // Rules always get an empty config here, whatever config the command came
                    // with.
                    sortedCards = factory.CreateInstance(PluginConfig.Empty).SortHand(hand);
                }
                else
                {
                    RequireHost().LogError($"Unknown function UID: {command.FunctionUID}");
                    return Task.FromResult(false);
                }

                // Check if anything actually changed
                bool changed = false;
                // Cards count as unchanged when rank and suit match at each index, so swapping two
                // identical cards from separate decks is not a change. The loop indexes
                // sortedCards by the hand's length, so the rule must return at least as many cards
                // as it was given.
                for (int i = 0; i < hand.Count; i++)
                {
                    if (!AreCardsEqual(hand[i], sortedCards[i]))
                    {
                        changed = true;
                        break;
                    }
                }

                // An already sorted hand returns true without touching the pile or notifying the
                // host.
                if (!changed)
                {
                    RequireHost().LogDebug("[SortHandBySuit] Cards are already sorted by suit");
                    return Task.FromResult(true);
                }

                bool result = UpdateHandWithSortedCards(handLocation, sortedCards, "suit");
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                RequireHost().LogError($"[SortHandBySuit] Exception during hand sorting: {ex.Message}");
                return Task.FromResult(false);
            }
        }

        private bool UpdateHandWithSortedCards(CardLocation handLocation, List<Card> sortedCards, string sortType)
        {
            try
            {
                // The fetched list is cleared and refilled in place rather than replaced, and this
                // happens before the move is reported to the host.
                var handCards = RequireHost().GetPile(handLocation);

                // Clear the hand and add the sorted cards
                handCards.Clear();
                handCards.AddRange(sortedCards);

                // sortType only appears in log text; it does not affect how the hand is written.
                RequireHost().LogDebug($"[UpdateHandWithSortedCards] Successfully sorted {sortedCards.Count} cards by {sortType}");

                Move sortMove = new()
                {
                    Cards = sortedCards,
                    Source = handLocation,
                    Destination = handLocation,
                    MoveType = MoveTypes.SHUFFLE
                };
                RequireHost().ProcessCompleteMove(sortMove);
                RequireHost().MoveCard(sortMove);

                // Log the sorted order for verification
                string sortedOrder = string.Join(", ", sortedCards.Select(card => RequireHost().GetCardString(card)));
                // The order is logged after the move has been handed over, using the host's text
                // form of each card.
                RequireHost().LogDebug($"[UpdateHandWithSortedCards] Sorted order: {sortedOrder}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception here, including one from the host calls, is turned into false, so
                // the outer catch in ExecuteFunction never sees it.
                RequireHost().LogError($"[UpdateHandWithSortedCards] Exception updating hand: {ex.Message}");
                return false;
            }
        }

        private static bool AreCardsEqual(Card card1, Card card2)
        {
            // Identity is rank plus suit as read by CardIdentity, not object reference.
            return CardIdentity.RankOf(card1) == CardIdentity.RankOf(card2) && CardIdentity.SuitOf(card1) == CardIdentity.SuitOf(card2);
        }

        private string GetCardString(Card card)
        {
            return RequireHost().GetCardString(card);
        }
    }
}
