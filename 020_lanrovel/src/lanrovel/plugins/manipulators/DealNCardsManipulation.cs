/*
 * Turns deal commands into card moves. A fixed DEAL_N_CARDS function hands its parameters to an
 * IDealNCards built around the host. Each injected dealing-rule factory is published under a fresh
 * GUID; when run, it asks its rule how many cards each seat gets, then moves cards from the top of
 * the source pile one action at a time. The host and the dealer are set only by
 * InitializeFromPlugin, so ExecuteFunction must come after it. GetFunctions returns a copy of the
 * registered descriptors, and the GUIDs change with every construction, so callers must read them
 * from there.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;

namespace lanrovel.plugins.manipulators
{
    internal class DealNCardsManipulation : IManipulation
    {
        /// <summary>
        /// Maps each generated GUID to its rule factory; DEAL_N_CARDS is not in this map, which is
        /// why ExecuteFunction tests for it first.
        /// </summary>
        private readonly Dictionary<string, ITypedRuleFactory<IDealCards>> _dealCardsMethodDict;
        private readonly Dictionary<string, ManipulationFunction> _functions;
        private IDealNCards? _dealNCards;
        private ISortHandManipulatorHost? _host;

        /// <summary>
        /// Both accessors throw InvalidOperationException until InitializeFromPlugin has set the
        /// fields, so a skipped initialisation shows up as a clear error rather than a null
        /// dereference.
        /// </summary>
        private IDealNCards RequireDealNCards() => _dealNCards
            ?? throw new InvalidOperationException("DealNCardsManipulation not initialized; InitializeFromPlugin must be called");
        private ISortHandManipulatorHost RequireHost() => _host
            ?? throw new InvalidOperationException("DealNCardsManipulation not initialized; InitializeFromPlugin must be called");

        public DealNCardsManipulation(List<ITypedRuleFactory<IDealCards>> dealCardsFactories)
        {
            _dealCardsMethodDict = new Dictionary<string, ITypedRuleFactory<IDealCards>>();
            _functions = new Dictionary<string, ManipulationFunction>
            {
                ["DEAL_N_CARDS"] = new ManipulationFunction
                {
                    UID = "DEAL_N_CARDS",
                    Name = "Deal N cards to all hands",
                    Description = "Deals specified number of cards to each player hand",
                    Requirements = new List<string> { "Requires RIGHTCLICK action", "Requires StockPile landing pad", "Requires at least 1 card in deck", "Requires Dealing game phase" },
                    ManipulationType = nameof(DealNCardsParameters)
                }
            };

            // One function per factory; the same factory passed twice gets two entries with
            // different GUIDs.
            foreach (var dealCardsFactory in dealCardsFactories)
            {
                var uid = Guid.NewGuid().ToString();
                _dealCardsMethodDict[uid] = dealCardsFactory;
                _functions[uid] = new ManipulationFunction
                {
                    UID = uid,
                    Name = dealCardsFactory.Name,
                    Requirements = new List<string> { "Requires RIGHTCLICK action", "Requires StockPile or DrawPile landing pad", "Requires at least 1 card in source pile", "Requires Dealing game phase" },
                    ManipulationType = nameof(DealCardsParameters)
                };
            }
        }

        void IManipulation.InitializeFromPlugin(ISortHandManipulatorHost host)
        {
            _host = host;
            // The fixed-count dealer is built here, so calling this again replaces both it and the
            // host.
            _dealNCards = new DealNCardsImpl(_host);
        }

        List<ManipulationFunction> IManipulation.GetFunctions()
        {
            return [.. _functions.Values];
        }

        async Task<bool> IManipulation.ExecuteFunction(ManipulationCommand command, PluginConfig config)
        {
            if (command.FunctionUID == "DEAL_N_CARDS")
            {
                if (command.Parameters is not DealNCardsParameters parameters)
                {
                    return false;
                }

                // The fixed-count dealer's result is passed straight back to the caller.
                bool result = RequireDealNCards().DealNCardsToHands(
                    parameters.cardsPerHand,
                    parameters.playerCount,
                    parameters.sourceContainerIndex,
                    parameters.sourceGroupIndex,
                    parameters.sourceSequenceIndex);

                return result;
            }
            else if (_dealCardsMethodDict.TryGetValue(command.FunctionUID, out var dealCardsFactory))
            {
                if (command.Parameters is not DealCardsParameters parameters)
                {
                    return false;
                }

                ContainerAddress deckContainerAddress = new(1, parameters.sourceContainerIndex, parameters.sourceGroupIndex, parameters.sourceSequenceIndex);
                var deck = RequireHost().GetPileByAddress(deckContainerAddress);

                // The rule is told the whole pile size; the actions it returns must together take
                // no more than this many cards, or GetRange below throws.
                var total_nbr_cards = deck.Count;
                var containers = RequireHost().gameStateV2.Containers;

                List<DealCardsPlayerInfo> seats = new();
                int hand_site_count = 0;  // max hand site index
                var handCardCount = new Dictionary<int, int>();  // siteIndex → card count (for find-first)
                // Each site gets the count of the first container listed there, whatever the order.
                foreach (var container in containers)
                {
                    var siteIndex = container.Address.SiteIndex;
                    handCardCount.TryAdd(siteIndex, container.Cards.Count);
                    if (siteIndex > hand_site_count)
                    {
                        hand_site_count = siteIndex;
                    }
                }

                // Seats cover sites 1 through the highest site index, and site 0 gets no seat.
                // Every site in between must have a container, or handCardCount[i] throws
                // KeyNotFoundException. For example, containers at sites 0, 1, 2 and 3 give three
                // seats holding the card counts of sites 1, 2 and 3.
                for (int i = 1; i <= hand_site_count; i++)
                {
                    seats.Add(new DealCardsPlayerInfo(handCardCount[i]));
                }

                // Call the appropriate dealing rule
                var result = dealCardsFactory.CreateInstance(PluginConfig.Empty).DealCards(total_nbr_cards, seats);

                // Process each dealing action
                int deckIndex = deck.Count; // Start from top of deck

                // Each action takes its cards from the current top. With 52 cards and a first
                // action of 3, GetRange(49, 3) takes the last three, the source CardIndex is 49,
                // and deckIndex drops to 49 for the next action. The destination container is 1 +
                // PlayerIndex, so player 0 goes to container 1.
                foreach (var action in result)
                {
                    // Take top N cards from deck
                    List<Card> cards = deck.GetRange(deckIndex - action.NbrCards, action.NbrCards);

                    // Create move from deck to player's hand
                    Move move = new()
                    {
                        Cards = cards,
                        Source = new CardLocation
                        {
                            ComponentType = (int)ComponentType.LandingPad,
                            ContainerIndex = parameters.sourceContainerIndex,
                            GroupIndex = parameters.sourceGroupIndex,
                            SequenceIndex = parameters.sourceSequenceIndex,
                            CardIndex = deckIndex - action.NbrCards
                        },
                        Destination = new CardLocation
                        {
                            ComponentType = (int)ComponentType.LandingPad,
                            ContainerIndex = 1 + action.PlayerIndex, // Hand container index
                            GroupIndex = 0,
                            SequenceIndex = 0,
                            CardIndex = 0 // First card position in hand
                        },
                        MoveType = MoveTypes.DEAL
                    };

                    // Process the move
                    await RequireHost().ProcessCompleteMove(move);

                    // Update deck index for next action
                    deckIndex -= action.NbrCards;
                    
                    // Add 1-second delay between actions to make dealing animation visible
                    await Task.Delay(1000);
                }

                // Success is reported once every action has been awaited; the moves run one after
                // another with a one-second pause after each, so a deal of ten actions takes about
                // ten seconds.
                return true;
            }
            else
            {
                // A UID that is neither the fixed one nor a registered GUID is logged and refused.
                RequireHost().LogError($"Unknown function UID: {command.FunctionUID}");
                return false;
            }
        }
    }
}
