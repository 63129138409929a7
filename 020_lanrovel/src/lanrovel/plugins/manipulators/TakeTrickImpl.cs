/*
 * Moves every card lying in the three common trick piles onto one landing pad chosen by the
 * caller, as the ITakeTrick implementation used by the plugin manipulators. Each public entry
 * reads the piles of container 0 (group 2 sequences 0 and 1, then group 3 sequence 0) into a card
 * list and a parallel list of source locations. It then builds one single-card Deal move per card,
 * runs the moves through the host, and on full success refreshes card states and syncs the shared
 * game state. The three entries differ in how the destination sequence is picked and in what an
 * empty trick area returns. All game state is owned by the host; this class keeps only the host
 * reference.
 */
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace lanrovel.plugins.manipulators
{
    /// <summary>
    /// Explicit interface implementations mean these methods are reachable only through an
    /// ITakeTrick reference, not through a TakeTrickImpl variable.
    /// </summary>
    internal class TakeTrickImpl : ITakeTrick
    {
        /// <summary>
        /// Index of the shared container holding the trick piles; both TakeTrick and
        /// CollectTricksToSpecificPad build their source locations from it.
        /// </summary>
        private const int CONTAINER_COMMON = 0;
        private const int LANDING_PAD_GROUP_1 = 0;
        public const int HAND_GROUP_INDEX = 0;

        /// <summary>
        /// Supplies pile reads, card moves, card-string formatting, logging and the state refresh
        /// and sync calls; every read and write of game state goes through it.
        /// </summary>
        private readonly ISortHandManipulatorHost _host;
        public TakeTrickImpl(ISortHandManipulatorHost host) { _host = host; }

        /// <summary>
        /// Destination container and group come from the arguments, but the sequence is derived
        /// from the container index below. Returns false when no trick card is found, when any
        /// single move fails, or on an exception.
        /// </summary>
        bool ITakeTrick.TakeTrick(int playerContainerIndex, int targetGroupIndex, int targetSequenceIndex, int playerIndexId)
        {
            _host.LogDebug($"[TakeTrick] Starting trick collection for player " +
                $"Container:{playerContainerIndex}, Group:{targetGroupIndex}, Sequence:{targetSequenceIndex}, PlayerIndexId:{playerIndexId}");

            try
            {
                
                // Determine which sequence (Sequence-1 or Sequence-2) the collecting player should use
                // based on their parity: N-Even (containers 1,3) → Sequence-1, N-Odd (containers 0,2) → Sequence-2
                int collectingSequence;
                // Only indices 1 and 3 map to sequence 1; every other value, including
                // out-of-range ones, falls to sequence 2. Example: container 2 gives sequence 2,
                // container 3 gives sequence 1.
                if (playerContainerIndex == 1 || playerContainerIndex == 3)
                {
                    // N-Even players (Container-1, Container-3) collect to Sequence-1
                    collectingSequence = 1;
                }
                else
                {
                    // N-Odd players (Container-0, Container-2) collect to Sequence-2
                    collectingSequence = 2;
                }

                _host.LogDebug($"[TakeTrick] Player container {playerContainerIndex} will collect to sequence {collectingSequence}");

                // Step 1: Find cards in trick areas using reference implementation method
                var termCards = new List<Card>();
                var termLocations = new List<CardLocation>();

                // Read order sets card order: cards from group 2 sequence 0 come first, then group
                // 2 sequence 1, then group 3 sequence 0, each in the order the host's pile returns
                // them.
                var possibleLocations = new List<CardLocation>
                {
                    new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = CONTAINER_COMMON, GroupIndex = 2, SequenceIndex = 0, CardIndex = 0 },  // First trick card
                    new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = CONTAINER_COMMON, GroupIndex = 2, SequenceIndex = 1, CardIndex = 0 },  // Second trick card
                    new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = CONTAINER_COMMON, GroupIndex = 3, SequenceIndex = 0, CardIndex = 0 }   // Third trick card
                };

                // Collect cards from all trick locations
                foreach (CardLocation location in possibleLocations)
                {
                    // A failure reading one pile is logged and that pile is skipped; the remaining
                    // piles are still read, so the method can go on with a partial set of cards.
                    try
                    {
                        List<Card> locationCards = _host.GetPile(location);
                        if (locationCards != null && locationCards.Count > 0)
                        {
                            _host.LogDebug($"[TakeTrick] Found {locationCards.Count} cards at Container:{location.ContainerIndex}, Group:{location.GroupIndex}, Sequence:{location.SequenceIndex}");
                            // AddRange copies the card references into termCards, so later moves
                            // that change the pile do not change this list.
                            termCards.AddRange(locationCards);
                            foreach (Card card in locationCards)
                            {
                                // One source entry per card keeps termLocations index-aligned with
                                // termCards. Example: one card in group 2 sequence 0 and two in
                                // group 3 sequence 0 give locations [g2s0, g3s0, g3s0].
                                termLocations.Add(location);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _host.LogError($"[TakeTrick] Error checking location Container:{location.ContainerIndex}, Group:{location.GroupIndex}, Sequence:{location.SequenceIndex}: {ex.Message}");
                    }
                }

                // Nothing is moved and no state refresh runs when all three piles are empty or
                // unreadable.
                if (termCards.Count == 0)
                {
                    _host.LogWarning("[TakeTrick] No cards found in trick areas");
                    return false;
                }

                _host.LogDebug($"[TakeTrick] Found {termCards.Count} total cards to collect from trick areas");

                // Step 2: Move all cards to the specified landing pad sequence using reference implementation approach
                var destination = new CardLocation
                {
                    ComponentType = (int)ComponentType.LandingPad,
                    ContainerIndex = playerContainerIndex,
                    GroupIndex = targetGroupIndex,
                    SequenceIndex = collectingSequence,
                    CardIndex = 0
                };

                // Create move objects for each card using reference implementation approach
                var moveList = new List<Move>();

                // All moves are built before any runs, so every source is taken from the piles as
                // they stood before collection began.
                for (int i = 0; i < termCards.Count; i++)
                {
                    var cardZero = termCards[i];

                    var cardList = new List<Card> { cardZero };

                    // One move per card, all sharing the same destination instance with CardIndex
                    // 0.
                    Move move = new Move
                    {
                        Cards = cardList,
                        Source = termLocations[i],
                        Destination = destination,
                        MoveType = MoveTypes.Deal
                    };

                    moveList.Add(move);
                    _host.LogDebug($"[TakeTrick] Moving card {_host.GetCardString(termCards[i])} from Container:{termLocations[i].ContainerIndex}, Group:{termLocations[i].GroupIndex}, Sequence:{termLocations[i].SequenceIndex} to Container:{destination.ContainerIndex}, Group:{destination.GroupIndex}, Sequence:{destination.SequenceIndex}");
                }

                // Execute all moves using reference implementation approach
                bool allMovesSuccessful = true;
                // A failed move does not stop the loop; later cards are still attempted, and moves
                // that already succeeded stay applied.
                foreach (Move move in moveList)
                {
                    if (!_host.MoveCard(move))
                    {
                        _host.LogWarning($"[TakeTrick] Failed to move card {_host.GetCardString(move.Cards[0])}");
                        allMovesSuccessful = false;
                    }
                }

                // Card states are updated before the v2 state is synced; neither call runs when
                // any move failed, even though some cards may already have moved.
                if (allMovesSuccessful)
                {
                    _host.LogDebug($"[TakeTrick] Successfully collected {termCards.Count} cards to Container:{playerContainerIndex}, Sequence:{collectingSequence}");
                    _host.UpdateAllCardStates();
                    _host.SyncGameState_v2();
                    return true;
                }
                else
                {
                    _host.LogWarning("[TakeTrick] Some moves failed during trick collection");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-pile reads lands here; moves completed before it
                // are not undone.
                _host.LogError($"[TakeTrick] Exception during trick collection: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same collection as TakeTrick, but the destination sequence is taken straight from
        /// targetSequenceIndex instead of being derived from container parity. Returns false on
        /// empty trick areas, any failed move or an exception.
        /// </summary>
        bool ITakeTrick.CollectTricksToSpecificPad(int targetContainerIndex, int targetGroupIndex, int targetSequenceIndex)
        {
            _host.LogDebug($"[CollectTricksToSpecificPad] Starting trick collection to TricksWon pad at Container:{targetContainerIndex}, Group:{targetGroupIndex}, Sequence:{targetSequenceIndex}");

            try
            {
                // Step 1: Find cards in trick areas using reference implementation method
                var termCards = new List<Card>();
                var termLocations = new List<CardLocation>();

                var possibleLocations = new List<CardLocation>
                {
                    new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = CONTAINER_COMMON, GroupIndex = 2, SequenceIndex = 0, CardIndex = 0 },  // First trick card
                    new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = CONTAINER_COMMON, GroupIndex = 2, SequenceIndex = 1, CardIndex = 0 },  // Second trick card
                    new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = CONTAINER_COMMON, GroupIndex = 3, SequenceIndex = 0, CardIndex = 0 }   // Third trick card
                };

                // Collect cards from all trick locations
                foreach (CardLocation location in possibleLocations)
                {
                    try
                    {
                        List<Card> locationCards = _host.GetPile(location);
                        if (locationCards != null && locationCards.Count > 0)
                        {
                            _host.LogDebug($"[CollectTricksToSpecificPad] Found {locationCards.Count} cards at Container:{location.ContainerIndex}, Group:{location.GroupIndex}, Sequence:{location.SequenceIndex}");
                            termCards.AddRange(locationCards);
                            foreach (Card card in locationCards)
                            {
                                termLocations.Add(location);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike TakeTrick, a pile read failure here is logged at debug level
                        // rather than as an error; the pile is still skipped.
                        _host.LogDebug($"[CollectTricksToSpecificPad] Error checking location Container:{location.ContainerIndex}, Group:{location.GroupIndex}, Sequence:{location.SequenceIndex}: {ex.Message}");
                    }
                }

                // Returns false without moving anything, the same empty-input rule as TakeTrick.
                if (termCards.Count == 0)
                {
                    _host.LogWarning("[CollectTricksToSpecificPad] No cards found in trick areas");
                    return false;
                }

                _host.LogDebug($"[CollectTricksToSpecificPad] Found {termCards.Count} total cards to collect from trick areas");

                // Step 2: Move all cards to the specified validated sequence using reference implementation approach
                var destination = new CardLocation
                {
                    ComponentType = (int)ComponentType.LandingPad,
                    ContainerIndex = targetContainerIndex,
                    GroupIndex = targetGroupIndex,
                    SequenceIndex = targetSequenceIndex,
                    CardIndex = 0
                };

                // Create move objects for each card using reference implementation approach
                var moveList = new List<Move>();

                // Builds the full move list first, index-aligned with termLocations, before
                // executing any move.
                for (int i = 0; i < termCards.Count; i++)
                {
                    var cardZero = termCards[i];

                    var cardList = new List<Card> { cardZero };

                    Move move = new Move
                    {
                        Cards = cardList,
                        Source = termLocations[i],
                        Destination = destination,
                        MoveType = MoveTypes.Deal
                    };

                    moveList.Add(move);
                    _host.LogDebug($"[CollectTricksToSpecificPad] Moving card {_host.GetCardString(termCards[i])} from Container:{termLocations[i].ContainerIndex}, Group:{termLocations[i].GroupIndex}, Sequence:{termLocations[i].SequenceIndex} to Container:{destination.ContainerIndex}, Group:{destination.GroupIndex}, Sequence:{destination.SequenceIndex}");
                }

                // Execute all moves using reference implementation approach
                bool allMovesSuccessful = true;
                // Every move is attempted even after a failure; partial progress stays in place.
                foreach (Move move in moveList)
                {
                    if (!_host.MoveCard(move))
                    {
                        _host.LogWarning($"[CollectTricksToSpecificPad] Failed to move card {_host.GetCardString(move.Cards[0])}");
                        allMovesSuccessful = false;
                    }
                }

                if (allMovesSuccessful)
                {
                    _host.LogDebug($"[CollectTricksToSpecificPad] Successfully collected {termCards.Count} cards to TricksWon pad at Container:{targetContainerIndex}, Group:{targetGroupIndex}, Sequence:{targetSequenceIndex}");
                    // Refresh and sync run only when every card moved.
                    _host.UpdateAllCardStates();
                    _host.SyncGameState_v2();
                    return true;
                }
                else
                {
                    _host.LogWarning("[CollectTricksToSpecificPad] Some moves failed during trick collection");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _host.LogError($"[CollectTricksToSpecificPad] Exception during trick collection: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Used only by TakeContractPhase2; reports false when the host's v2 state or its container
        /// list is null, before any pile is read.
        /// </summary>
        private bool ValidateGameState()
        {
            if (_host.gameStateV2 == null || _host.gameStateV2.Containers == null)
            {
                _host.LogWarning(" [V2] gameStateV2 not initialized");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects trick cards to the caller's exact container, group and sequence. Unlike the
        /// other two entries, an empty trick area is not a failure: the loop does nothing, success
        /// stays true, and the method refreshes and syncs state and returns true.
        /// </summary>
        async Task<bool> ITakeTrick.TakeContractPhase2(int targetContainerIndex, int targetGroupIndex, int targetSequenceIndex, int playerIndexId, int trumpSuit)
        {
            _host.LogDebug($" Starting Belote contract taking Phase 2 for player {playerIndexId} with trump suit {trumpSuit}");
            _host.LogDebug($" Target location: Container:{targetContainerIndex}, Group:{targetGroupIndex}, Sequence:{targetSequenceIndex}");

            // A null game state returns false before any trick pile is read.
            if (!ValidateGameState())
            {
                _host.LogError("Game state validation failed");
                return false;
            }

            try
            {
                // Step 1: First collect all cards from trick areas using reference implementation
                _host.LogDebug("[TakeContractPhase2] Step 1: Collecting trump selection cards");

                // Find cards in trick areas using reference implementation method
                var termLocations = new List<CardLocation>();
                // termLocations is filled by the helper in step with the returned list, so index i
                // of both describes the same card.
                var termCards = GetCardsFromTrickAreas(termLocations);
                if (termCards.Count() == 0)
                {
                    _host.LogWarning("[TakeContractPhase2] No cards found in trick areas to collect");
                }
                else
                {
                    _host.LogDebug($" Found {termCards.Count()} cards in trick areas");
                }

                // Collect cards to the target location using reference implementation approach
                bool success = true;
                int targetContainer = targetContainerIndex; // Use dynamic player container index
                int targetSequence = targetSequenceIndex;            // Use dynamic player sequence index

                // Each move names the trick pile its card was read from as its source.
                for (int i = 0; i < termCards.Count; i++)
                {
                    // Moves run one at a time as they are built, so a later card's move sees the
                    // effects of earlier ones; a failure is recorded and the loop continues.
                    var card = termCards[i];
                    // Create Move directly
                    var sourceLocation = termLocations[i];

                    // A new destination is built for each card; CardIndex is left at its default
                    // here.
                    var destination = new CardLocation
                    {
                        ComponentType = (int)ComponentType.LandingPad,
                        ContainerIndex = targetContainer,
                        GroupIndex = targetGroupIndex,      // Use target group
                        SequenceIndex = targetSequence      // Force to player sequence
                    };

                    // Create Move using object initializer syntax
                    Move move = new Move
                    {
                        Cards = new List<Card> { card },    // Initialize with the card
                        Source = sourceLocation,
                        Destination = destination,
                        MoveType = MoveTypes.Deal
                    };

                    _host.LogDebug($" Moving card {_host.GetCardString(card)} to Container:{targetContainer}, Group:{targetGroupIndex}, Sequence:{targetSequence}");

                    if (!_host.MoveCard(move))
                    {
                        _host.LogWarning($" Failed to move card {_host.GetCardString(card)}");
                        success = false;
                    }
                }

                // With an empty trick area success is still true, so this branch also runs when
                // nothing moved.
                if (success)
                {
                    _host.LogDebug($" Successfully collected {termCards.Count()} cards to Container:{targetContainer}, Sequence:{targetSequence}");
                    _host.UpdateAllCardStates();
                    _host.SyncGameState_v2();
                    return true;
                }
                else
                {
                    _host.LogWarning("[TakeContractPhase2] Some moves failed during card collection");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception returns false; earlier successful moves remain applied.
                _host.LogError($"Exception during trick collection: {ex.Message}");
                return false;
            }
        }

        // Helper method to find cards in trick areas using reference implementation method
        // Fills locations in parallel with the result: entry i is the pile card i was read from.
        private List<Card> GetCardsFromTrickAreas(List<CardLocation> locations)
        {
            // locations is appended to and never cleared; the caller passes a fresh list so its
            // indices match the returned cards.
            var cards = new List<Card>();

            // Define possible trick locations
            var possibleLocations = new List<CardLocation>
            {
                new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = 0, GroupIndex = 2, SequenceIndex = 0, CardIndex = 0 },  // First trick card - Common container (Container 0)
                new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = 0, GroupIndex = 2, SequenceIndex = 1, CardIndex = 0 },  // Second trick card - Common container (Container 0)
                new CardLocation { ComponentType = (int)ComponentType.LandingPad, ContainerIndex = 0, GroupIndex = 3, SequenceIndex = 0, CardIndex = 0 }   // Third trick card - Common container (Container 0)
            };

            // Collect cards from all trick locations using reference implementation approach
            foreach (CardLocation location in possibleLocations)
            {
                try
                {
                    List<Card> locationCards = _host.GetPile(location);
                    if (locationCards != null && locationCards.Count > 0)
                    {
                        _host.LogDebug($" Found {locationCards.Count} cards at Container:{location.ContainerIndex}, Group:{location.GroupIndex}, Sequence:{location.SequenceIndex}");
                        cards.AddRange(locationCards);
                        // Enumerable.Repeat adds the same location once per card read from that
                        // pile, matching the per-card loop used in the other two entries.
                        locations.AddRange(Enumerable.Repeat(location, locationCards.Count));
                    }
                }
                catch (Exception ex)
                {
                    _host.LogDebug($" Error checking location Container:{location.ContainerIndex}, Group:{location.GroupIndex}, Sequence:{location.SequenceIndex}: {ex.Message}");
                }
            }

            // Piles that threw are excluded from this count; when every pile is empty or
            // unreadable an empty list is returned, never null.
            _host.LogDebug($" Found {cards.Count} total cards in trick areas");
            return cards;
        }
    }
}
