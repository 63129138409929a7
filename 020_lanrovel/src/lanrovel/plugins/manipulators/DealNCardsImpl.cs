/*
 * Deals cards from a stock pile, addressed by container, group and sequence, into each player's
 * hand container, starting with the seat after the current dealer. The public entry asks for one
 * round of N cards. It finds the dealer by scanning player sites for the dealer token and picks
 * the next seat as the first to receive. The core routine reads the stock and keeps only seats
 * whose site has a container. It then slices the top of the stock round by round, splits each
 * slice round-robin, and maps the results back to real seats. Each hand is then checked and moved
 * through the host, after which card states and game state are synced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.plugins.manipulators
{
    /// <summary>
    /// All game state, logging and card movement go through the host; apart from that reference and
    /// two constants, the class keeps no state.
    /// </summary>
    internal class DealNCardsImpl : IDealNCards
    {
        private readonly ISortHandManipulatorHost _host; // Accessor to game methods
        private const int LANDING_PAD_GROUP_1 = 0;
        public const int HAND_GROUP_INDEX = 0;

        public DealNCardsImpl(ISortHandManipulatorHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Takes cards off the end of the deck (index Count-1) and gives them out in turn order,
        /// starting at startingPlayerIndex and giving cardsPerRound cards per turn, repeating the
        /// cycle until the deck is empty. Player numbers and keys are 1-based, and every player
        /// gets a list even if it stays empty. The list passed in is emptied. Example: deck [a..f],
        /// 3 players, 1 card per turn, start 2: f→2, e→3, d→1, c→2, b→3, a→1.
        /// </summary>
        private static Dictionary<int, List<Card>> DealCardsRoundRobinWithStartingPlayer(List<Card> deck, int playerCount, Func<int, Card, bool> setIsFaceUpLogic, Func<int, Card, bool> setIsMovableLogic, int cardsPerRound = 1, int startingPlayerIndex = 1)
        {
            if (startingPlayerIndex < 1 || startingPlayerIndex > playerCount)
            {
                throw new ArgumentOutOfRangeException(nameof(startingPlayerIndex), $"Starting player index must be between 1 and {playerCount}, but was {startingPlayerIndex}");
            }

            Dictionary<int, List<Card>> dealtHands = new Dictionary<int, List<Card>>();
            for (int i = 1; i <= playerCount; i++)
            {
                dealtHands[i] = new List<Card>();
            }

            while (deck.Count > 0)
            {
                for (int handIdx = 0; handIdx < playerCount; handIdx++)
                {
                    // Wraps the turn order: with 4 players and start 3, handIdx 0..3 gives players
                    // 3, 4, 1, 2.
                    int currentPlayerIndex = ((startingPlayerIndex - 1 + handIdx) % playerCount) + 1;

                    for (int cardInTurn = 0; cardInTurn < cardsPerRound; cardInTurn++)
                    {
                        // Stops mid-turn when the deck runs out, so with a short deck the later
                        // players get fewer cards.
                        if (deck.Count == 0) break;

                        Card card = deck[deck.Count - 1];
                        deck.RemoveAt(deck.Count - 1);

                        // The delegates are only checked once a card is actually dealt, so an
                        // empty deck returns empty hands even when a delegate is null.
                        if (setIsFaceUpLogic == null)
                        {
                            throw new ArgumentNullException(nameof(setIsFaceUpLogic), $"{nameof(setIsFaceUpLogic)} cannot be null.");
                        }
                        if (setIsMovableLogic == null)
                        {
                            throw new ArgumentNullException(nameof(setIsMovableLogic), $"{nameof(setIsMovableLogic)} cannot be null.");
                        }

                        card.IsFaceUp = setIsFaceUpLogic(currentPlayerIndex, card);
                        card.IsMovable = setIsMovableLogic(currentPlayerIndex, card);

                        dealtHands[currentPlayerIndex].Add(card);
                    }

                    // Also leaves the player loop; the outer while then ends because the deck is
                    // empty.
                    if (deck.Count == 0) break;
                }
            }

            return dealtHands;
        }

        /// <summary>
        /// Explicit interface entry point; it returns whatever the dealing path reports, with the
        /// full game state logged before and after.
        /// </summary>
        bool IDealNCards.DealNCardsToHands(int cardsPerHand, int playerCount, int sourceContainerIndex, int sourceGroupIndex, int sourceSequenceIndex)
        {
            _host.LogDebug($" DealNCardsToHands: Dealing {cardsPerHand} cards to {playerCount} players from Container:{sourceContainerIndex}, Group:{sourceGroupIndex}, Sequence:{sourceSequenceIndex}");
            _host.LogDebug($"[DEAL START] StateV2 dump: \n{_host.gameStateV2}");
            // A one-element round array makes this a single round of cardsPerHand per seat, and -1
            // means the dealer comes from token detection.
            bool success = DealCardsInRoundsWithDealerAwareness(playerCount, [cardsPerHand], sourceContainerIndex, sourceGroupIndex, sourceSequenceIndex, -1);
            _host.LogDebug($"[DEAL END] StateV2 dump: \n{_host.gameStateV2}");
            return success;
        }

        /// <summary>
        /// Falls back to defaultDealer (1 unless given) when the lookup returns -1, which covers
        /// both a missing token and an invalid game state.
        /// </summary>
        private int ResolveDealerIndex(int playerCount, int defaultDealer = 1)
        {
            int detectedDealer = ((IDealNCards)this).GetCurrentDealerIndex(playerCount);
            
            if (detectedDealer == -1)
            {
                _host.LogDebug($" ResolveDealerIndex: No dealer token found, using default dealer {defaultDealer}");
                return defaultDealer;
            }
            
            _host.LogDebug($" ResolveDealerIndex: Found dealer token - player {detectedDealer} is the current dealer");
            return detectedDealer;
        }

        private int CalculateFirstPlayerToDeal(int dealerIndex, int playerCount)
        {
            // The seat after the dealer deals first, wrapping past the last seat: dealer 2 of 4
            // gives 3, dealer 4 of 4 gives 1. For a dealer in 1..playerCount the result also stays
            // in that range.
            int firstPlayer = (dealerIndex % playerCount) + 1;

            _host.LogDebug($" CalculateFirstPlayerToDeal: Dealer is player {dealerIndex}, dealing starts with player {firstPlayer}");
            return firstPlayer;
        }

        private bool DealCardsInRoundsWithDealerAwareness(int playerCount, int[] cardsPerRound, int sourceContainerIndex = -1, int sourceGroupIndex = -1, int sourceSequenceIndex = -1, int dealerOverride = -1)
        {
            _host.LogDebug($" DealCardsInRoundsWithDealerAwareness: Starting dealer-aware dealing - {string.Join(",", cardsPerRound)} cards per round to {playerCount} players");
            // Only a positive override is used; 0 or a negative value falls back to token
            // detection.
            int dealerIndex = dealerOverride > 0 ? dealerOverride : ResolveDealerIndex(playerCount);
            
            // Determine actual starting player based on dealer position
            int actualStartingPlayerIndex = CalculateFirstPlayerToDeal(dealerIndex, playerCount);
            
            return DealCardsInRoundsWithStartingPlayer(playerCount, cardsPerRound, actualStartingPlayerIndex, sourceContainerIndex, sourceGroupIndex, sourceSequenceIndex);
        }

        /// <summary>
        /// Needs all three source coordinates to be zero or more and a non-empty stock there;
        /// otherwise it logs an error and returns false before any hand is built. Each entry of
        /// cardsPerRound is one round and gives the number of cards every seat gets in that round.
        /// </summary>
        private bool DealCardsInRoundsWithStartingPlayer(int playerCount, int[] cardsPerRound, int startingPlayerIndex, int sourceContainerIndex = -1, int sourceGroupIndex = -1, int sourceSequenceIndex = -1)
        {
            _host.LogDebug($" DEBUG: called with cardsPerRound = {string.Join(",", cardsPerRound)}, startingPlayerIndex = {startingPlayerIndex}");
            _host.LogDebug($" DEBUG: Source parameters - Container:{sourceContainerIndex}, Group:{sourceGroupIndex}, Sequence:{sourceSequenceIndex}");
            _host.LogDebug($"StateV2 dump: " + _host.gameStateV2);
            List<Card> deck;
            // Seats keep their numbers 1..originalPlayerCount throughout, while playerCount
            // becomes the number of seats that actually receive cards.
            int originalPlayerCount = playerCount;
            var cardVisibilityLogic = CreateCardVisibilityLogic();
            var dealtHands = new Dictionary<int, List<Card>>();
            var validSeats = new List<int>();

            // === USE NEW 4-LEVEL ADDRESS SYSTEM ===
            // Use coordinates provided from DealN operation
            if (sourceContainerIndex >= 0 && sourceGroupIndex >= 0 && sourceSequenceIndex >= 0)
            {
                var sourceAddress = new ContainerAddress(1, sourceContainerIndex, sourceGroupIndex, sourceSequenceIndex);
                // The round slices below read this list by position from its end, treating the
                // last element as the top of the stock.
                deck = _host.GetPileByAddress(sourceAddress);
                _host.LogDebug($" [V2] Using cards from StockPile at 4-number address {sourceAddress}, Found {deck.Count} cards");

                if (deck.Count == 0)
                {
                    _host.LogError($"ERROR: StockPile container at address {sourceAddress} is empty. StockPile should have been initialized with cards before dealing.");
                    return false;
                }
            }
            else
            {
                // StockPile coordinates are required
                _host.LogError($"ERROR: Invalid source container coordinates provided. DealN requires valid StockPile coordinates (sourceContainerIndex, sourceGroupIndex, sourceSequenceIndex).");
                return false;
            }

            // Debug: Check the deck we got
            if (deck.Count > 0)
            {
                _host.LogDebug($" DEBUG: First card in deck: {deck[0].DisplayName ?? $"{CardIdentity.RankOf(deck[0])}/{CardIdentity.SuitOf(deck[0])}"}");
                if (deck.Count > 1)
                {
                    _host.LogDebug($" DEBUG: Second card in deck: {deck[1].DisplayName ?? $"{CardIdentity.RankOf(deck[1])}/{CardIdentity.SuitOf(deck[1])}"}");
                }
            }

            // Validate player containers - skip players without a container
            for (int playerIdx = 1; playerIdx <= originalPlayerCount; playerIdx++)
            {
                // A seat counts when the first container whose site index equals the seat number
                // has a non-null ContainerId; group and sequence are not checked here.
                var container = _host.gameStateV2.Containers.FirstOrDefault(c =>
                    c.Address.SiteIndex == playerIdx);
                if (container?.ContainerId != null)
                {
                    dealtHands[playerIdx] = new List<Card>();
                    // Seats are added in ascending order, which is what lets round-robin key k map
                    // to validSeats[k-1] further down.
                    validSeats.Add(playerIdx);
                    _host.LogDebug($" [V2] Player {playerIdx} has valid container: {container.ContainerId} ({container.ContainerType}/{container.ContainerSubType})");
                }
                else
                {
                    // Only the count drops, while seat numbering stays the same. A skipped seat
                    // therefore leaves a gap, which the dealing loop below maps around.
                    playerCount--;
                    _host.LogDebug($" [V2] Player {playerIdx} does not have a valid container. Skipping. Decrementing player count to {playerCount}.");
                }
            }

            // Counts every seat, skipped ones included: 2 cards in each of 3 rounds for 4 seats
            // needs 24 cards even when one seat has no container.
            int totalCardsNeeded = cardsPerRound.Sum() * originalPlayerCount;
            if (!ValidateDeckSize(deck, totalCardsNeeded)) return false;

            // V2-only: Use GameStateV2 container directly
            // Pass dealtHands dictionary to ExecuteCardDealing for v2 container updates

            // Deal each round
            int deckSize = deck.Count;
            // Each round takes the slice just below the previous one. With 52 cards and 3 seats at
            // 5 then 2 cards, round one uses positions 37–51 and round two uses 31–36.
            foreach (int cardsPerRoundValue in cardsPerRound)
            {
                int cardsThisRound = cardsPerRoundValue * playerCount;
                if (cardsThisRound > deckSize)
                {
                    _host.LogError($" ERROR: Trying to take {cardsThisRound} cards but only {deckSize} available");
                    return false;
                }

                // ToList gives the round-robin its own list to empty, so deck itself is only read
                // here.
                var roundDeck = deck.Skip(deckSize - cardsThisRound).Take(cardsThisRound).ToList();

                _host.LogDebug($" DEBUG: Round cards taken from deck - Count:{roundDeck.Count}, First card: {(roundDeck.Count > 0 ? roundDeck[0].DisplayName ?? $"{CardIdentity.RankOf(roundDeck[0])}/{CardIdentity.SuitOf(roundDeck[0])}" : "NONE")}");
                // The start is clamped to the reduced count so it stays inside 1..playerCount;
                // these are round-robin positions, not seat numbers. When every seat was skipped
                // both values are 0, and the call throws ArgumentOutOfRangeException, which this
                // method does not catch.
                var hands = DealCardsRoundRobinWithStartingPlayer(
                    roundDeck,
                    playerCount,
                    cardVisibilityLogic.Item1,
                    cardVisibilityLogic.Item2,
                    cardsPerRoundValue,
                    startingPlayerIndex <= playerCount ? startingPlayerIndex : playerCount);

                _host.LogDebug($" DEBUG: DealCardsRoundRobin returned {hands.Count} hands");
                foreach (var hand in hands)
                {
                    if (hand.Value.Count > 0)
                    {
                        _host.LogDebug($" DEBUG: Player {hand.Key} got card: {hand.Value[0].DisplayName ?? $"{CardIdentity.RankOf(hand.Value[0])}/{CardIdentity.SuitOf(hand.Value[0])}"}");
                    }
                }

                // Example: seats 1–3 with seat 2 skipped give validSeats [1, 3], so round-robin
                // key 2 ends up in seat 3.
                foreach (var kv in hands)
                {
                    // The keys come from the round-robin (1..playerCount) and are mapped to the
                    // seats that have a container.
                    dealtHands[validSeats[kv.Key - 1]].AddRange(kv.Value);
                }

                // After the last round, deckSize holds the number of undealt cards below the dealt
                // slices and is passed on as the starting index for the moves.
                deckSize -= cardsThisRound;
            }

            // Walks seats 1..originalPlayerCount; skipped seats have no entry in dealtHands and
            // are passed over.
            bool result = ExecuteCardDealing(deckSize, dealtHands, originalPlayerCount, sourceContainerIndex, sourceGroupIndex, sourceSequenceIndex);

            // Log final deck state from custom containers
            var deckContainer = _host.gameStateV2.Containers.FirstOrDefault(c =>
                c.Address.SiteIndex == sourceContainerIndex &&
                c.Address.GroupIndex == sourceGroupIndex &&
                c.Address.SequenceIndex == sourceSequenceIndex);
            if (deckContainer?.ContainerId != null)
            {
                var deckAfterDeal = deckContainer.Cards;
                _host.LogDebug($" [V2] Deck after dealing has {deckAfterDeal.Count} cards remaining");
                for (int i = deckAfterDeal.Count - 1; i >= 0 && i >= deckAfterDeal.Count - 5; i--)
                {
                    _host.LogDebug($" [V2] deckAfterDeal: [{i}]  {deckAfterDeal[i].DisplayName} ");
                }
            }
            else
            {
                _host.LogWarning($" [V2] Could not find source container after dealing at ({sourceContainerIndex},{sourceGroupIndex},{sourceSequenceIndex})");
            }

            if (result)
            {
                _host.LogDebug($"Successfully dealt {totalCardsNeeded} cards in {cardsPerRound.Length} rounds to {playerCount} players starting with player {startingPlayerIndex}");
            }
            else
            {
                _host.LogError("Failed to execute card dealing");
            }

            return result;
        }

        /// <summary>
        /// Used by the dealer lookup; false when the host has no game state or no container list.
        /// </summary>
        private bool ValidateGameState()
        {
            // V2-only: Check gameStateV2 initialized and has containers
            if (_host.gameStateV2 == null || _host.gameStateV2.Containers == null)
            {
                _host.LogWarning(" [V2] gameStateV2 not initialized");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null deck and a short deck both stop the deal with false; a deck exactly cardsNeeded
        /// long passes.
        /// </summary>
        private bool ValidateDeckSize(List<Card> deck, int cardsNeeded)
        {
            if (deck == null)
            {
                _host.LogError($" Deck is null");
                return false;
            }

            if (deck.Count < cardsNeeded)
            {
                _host.LogWarning($" Not enough cards. Need {cardsNeeded}, have {deck.Count}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every dealt card gets IsFaceUp and IsMovable set to false, whatever the player or card;
        /// the round-robin calls both delegates for each card.
        /// </summary>
        private (Func<int, Card, bool> setIsFaceUpLogic, Func<int, Card, bool> setIsMovableLogic) CreateCardVisibilityLogic()
        {
            return (
                setIsFaceUpLogic: (dealingToPlayerHandIdx, card) => false,
                setIsMovableLogic: (dealingToPlayerHandIdx, card) => false
            );
        }

        /// <summary>
        /// Moves each player's hand from the stock at the given source address into the player's
        /// own group 0, sequence 0. The hands are handled in player order. Any failed move or
        /// exception returns false, and hands already moved stay where they are.
        /// </summary>
        private bool ExecuteCardDealing(int deckTopIndex, Dictionary<int, List<Card>> dealtHands, int playerCount, int sourceContainerIndex, int sourceGroupIndex, int sourceSequenceIndex)
        {
            // Each hand's source card index is the running index minus the hand size, stepping
            // down by one hand each time: with deckTopIndex 32 and hands of 5, players 1 to 4 use
            // 27, 22, 17 and 12.
            int deckIdx = deckTopIndex;

            try
            {
                // V2-only: Deal cards to V2 containers
                // Assume: site index = player index, group 0, sequence 0 = hands
                for (int i = 1; i <= playerCount; i++)
                {
                    // Seats without an entry are passed over and leave the running index
                    // unchanged.
                    if (dealtHands.TryGetValue(i, out var handCards) && handCards != null)
                    {
                        _host.LogDebug($" [V2] DEBUG: About to PLACE {handCards.Count} cards INTO V2 container at site {i}, group {HAND_GROUP_INDEX}");

                        // V2-only: Use coordinate-based MoveCard via Move object
                        Move move = new Move
                        {
                            Cards = handCards,
                            Source = new CardLocation
                            {
                                ComponentType = (int)ComponentType.LandingPad,
                                ContainerIndex = sourceContainerIndex,
                                GroupIndex = sourceGroupIndex,
                                SequenceIndex = sourceSequenceIndex,
                                CardIndex = deckIdx - handCards.Count
                            },
                            Destination = new CardLocation
                            {
                                ComponentType = (int)ComponentType.LandingPad,
                                ContainerIndex = i,
                                GroupIndex = 0,
                                SequenceIndex = 0,
                                CardIndex = 0
                            },
                            MoveType = MoveTypes.GRAB
                        };

                        // V2 move - first validate the move, then execute
                        if (_host.cardLocationManagerV2.RuleEngine_Internal_MoveCards(move.Cards, move.Source, move.Destination))
                        {
                            // Reached only after the rule engine accepts the same cards, source
                            // and destination.
                            _host.MoveCard(move);
                        }
                        else
                        {
                            _host.LogError($" Failed to move cards for player {i}");
                            return false;
                        }

                        deckIdx -= handCards.Count;
                    }
                }

                // Update all card states and return results
                _host.UpdateAllCardStates();
                // States are refreshed and synced once, after every hand has moved; an early false
                // return skips both.
                _host.SyncGameState_v2();

                return true; // V2-only: cards already placed into V2 containers
            }
            catch (Exception ex)
            {
                _host.LogError($" ExecuteCardDealing: Exception occurred: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Scans seats 1..playerCount in order and returns the first whose containers hold a card
        /// with suit 100 and rank 7, the dealer token. Returns -1 when the game state is invalid or
        /// no seat holds the token.
        /// </summary>
        int IDealNCards.GetCurrentDealerIndex(int playerCount)
        {
            _host.LogDebug($" GetCurrentDealerIndex: Searching for dealer token (suit=100, rank=7) among {playerCount} players");

            if (!ValidateGameState())
            {
                _host.LogError("Game state not valid");
                return -1;
            }

            // Search all containers for dealer token (suit=100, rank=7)
            for (int containerIndex = 1; containerIndex <= playerCount; containerIndex++)
            {
                var containerLoc = new CardLocation
                {
                    ComponentType = (int)ComponentType.LandingPad,
                    ContainerIndex = containerIndex,
                    GroupIndex = 0,
                    SequenceIndex = 0
                };

                // A seat is searched only if its group 0, sequence 0 location is valid; once it
                // is, every container at that site is searched, whatever its group or sequence.
                if (!_host.cardLocationManagerV2.IsValidLocation(containerLoc))
                {
                    _host.LogDebug($"[V2] Container {containerIndex} does not exist, skipping");
                    continue;
                }

                // Find all containers for this site index
                var allContainers = _host.gameStateV2.Containers.Where(c => c.Address.SiteIndex == containerIndex).ToList();
                foreach (var container in allContainers)
                {
                    if (container.Cards == null) continue;

                    // Search for dealer token
                    foreach (var card in container.Cards)
                    {
                        if (CardIdentity.SuitOf(card) == 100 && CardIdentity.RankOf(card) == 7) // DealerSuit=100, DealerRank=7
                        {
                            _host.LogDebug($" [V2] GetCurrentDealerIndex: Found dealer token at Container:{containerIndex}, Group:{container.Address.GroupIndex}, Sequence:{container.Address.SequenceIndex} - Card: {_host.GetCardString(card)}");
                            return containerIndex;
                        }
                    }
                }
            }

            _host.LogWarning($" GetCurrentDealerIndex: Dealer token (suit=100, rank=7) not found in any player container (1-{playerCount})");
            return -1;
        }
    }
}
