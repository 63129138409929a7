/*
 * Moves cards between containers found by four coordinates: component type, site, group and
 * sequence. A move reads the source and destination piles through CoreGetPile, takes the requested
 * cards by GUID out of a working copy of the source, and writes whole new lists back through
 * CoreUpdateContainerCards. That method picks the same container the lookup picked. No container
 * list is replaced until every requested card is found and the destination is confirmed. After a
 * write, CorePerformCardStateSanityCheck scans every container and only logs. The StateV2 overload
 * first checks destinations that resolve to a sparse grid, and may materialise the cell before it
 * hands over to the list overload.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.stateupdater
{
    public static class CardLocationHelper
    {
        /// <summary>
        /// Runs after a completed move and reports only through the logger; it changes no
        /// container. Any exception is caught and logged at level 1 (LogLevel.Error), so a failing
        /// check never blocks or undoes the move. It reports GUIDs held more than once, expected
        /// cards missing from the destination and, for distinct locations, expected cards still in
        /// the source.
        /// </summary>
        public static void CorePerformCardStateSanityCheck(
            List<ContainerDto> containers,
            CardLocation source,
            CardLocation dest,
            List<Card> expectedMovedCards,
            LoggerDelegate? logger)
        {
            try
            {
                // Both piles are fetched after the move, so they hold the lists just written. An
                // invalid location yields an empty list rather than null, so the GUID sets below
                // still build.
                var sourcePile = CoreGetPile(containers, source, logger);
                var destPile = CoreGetPile(containers, dest, logger);

                // Count all cards in the entire system and check for duplicates
                var allCards = new List<Card>();
                // Maps each GUID to its number of occurrences across all containers. Cards with a
                // null or empty GUID are left out, so they are never reported as duplicates and
                // are not in the unique count, though they still count in allCards.
                var cardGuidCounts = new Dictionary<string, int>();
                // Maps each GUID to the description of every container holding it, one entry per
                // occurrence, so a card listed twice in one container shows that container twice.
                var cardLocations = new Dictionary<string, List<string>>();

                foreach (var container in containers)
                {
                    if (container.Cards == null) continue;

                    // Example: container type T with address (2, 0, 1, 5) gives "T:2-0-1-5".
                    var containerDescription = $"{container.ContainerType}:{container.Address.ComponentType}-{container.Address.SiteIndex}-{container.Address.GroupIndex}-{container.Address.SequenceIndex}";

                    allCards.AddRange(container.Cards);

                    foreach (var card in container.Cards)
                    {
                        if (!string.IsNullOrEmpty(card.CardGuid))
                        {
                            // GetValueOrDefault starts an unseen GUID at 0, so the first sighting
                            // stores 1 and a second pushes it to 2, which the duplicate filter
                            // below picks up.
                            cardGuidCounts[card.CardGuid] = cardGuidCounts.GetValueOrDefault(card.CardGuid, 0) + 1;

                            if (!cardLocations.ContainsKey(card.CardGuid))
                            {
                                cardLocations[card.CardGuid] = new List<string>();
                            }
                            cardLocations[card.CardGuid].Add(containerDescription);
                        }
                    }
                }

                // Find duplicates
                var duplicateCards = cardGuidCounts.Where(kvp => kvp.Value > 1).ToList();

                // Example: GUID X held once in the source and once in the destination has count 2,
                // so one DUPLICATE line lists both container descriptions.
                if (duplicateCards.Any())
                {
                    logger?.Invoke(null, "[V2] SANITY CHECK ERROR: ERRORS DETECTED - StateV2 dump: " + containers.ToString(), 1);

                    logger?.Invoke(null, $"[V2] SANITY CHECK ERROR: Found {duplicateCards.Count} duplicate card GUIDs:", 1);

                    foreach (var dup in duplicateCards)
                    {
                        var locations = cardLocations[dup.Key];
                        logger?.Invoke(null, $"[V2] DUPLICATE: GUID {dup.Key} appears {dup.Value} times in containers: [{string.Join(", ", locations)}]", 1);
                    }
                }

                // Check if expected moved cards are in destination
                var destGuids = new HashSet<string>(destPile.Select(c => c.CardGuid));
                // Membership is by GUID only, so a destination card with the same GUID but
                // different attributes still counts as present.
                var missingExpected = expectedMovedCards.Where(c => !destGuids.Contains(c.CardGuid)).ToList();

                if (missingExpected.Any())
                {
                    logger?.Invoke(null, $"[V2] SANITY CHECK ERROR: {missingExpected.Count} expected cards NOT found in destination:", 1);
                    foreach (var card in missingExpected)
                    {
                        logger?.Invoke(null, $"[V2] MISSING: {card.DisplayName ?? $"{CardIdentity.RankOf(card)}/{CardIdentity.SuitOf(card)}"}[{card.CardGuid}]", 1);
                    }
                }

                // Check if expected moved cards are still in source (only if different containers)
                if (!CoreIsSameLocation(source, dest))
                {
                    // When source and destination are the same container the moved cards are meant
                    // to stay there, which is why this check runs only for distinct locations.
                    var sourceGuids = new HashSet<string>(sourcePile.Select(c => c.CardGuid));
                    var stillInSource = expectedMovedCards.Where(c => sourceGuids.Contains(c.CardGuid)).ToList();

                    if (stillInSource.Any())
                    {
                        logger?.Invoke(null, $"[V2] SANITY CHECK ERROR: {stillInSource.Count} moved cards STILL in source:", 1);
                        foreach (var card in stillInSource)
                        {
                            logger?.Invoke(null, $"[V2] STILL IN SOURCE: {card.DisplayName ?? $"{CardIdentity.RankOf(card)}/{CardIdentity.SuitOf(card)}"}[{card.CardGuid}]", 1);
                        }
                    }
                }

                // Uses the delegate's default level, LogLevel.Info (3), unlike the error lines
                // above, which pass 1. Example: 52 cards with one GUID held twice logs total 52,
                // unique 51, duplicates 1.
                logger?.Invoke(null, $"[V2] SANITY CHECK: Total cards in system: {allCards.Count}, Unique GUIDs: {cardGuidCounts.Count}, Duplicates: {duplicateCards.Count}");
            }
            catch (Exception ex)
            {
                logger?.Invoke(null, "[V2] SANITY CHECK FAILED: " + ex.Message, 1);
            }
        }
        // Update method for containers
        public static bool CoreUpdateContainerCards(List<ContainerDto> containers, ContainerAddress address, List<Card> cards, LoggerDelegate? logger)
        {
            // Only one container whose address matches is replaced, chosen as the lookup chooses
            // it; any other container at the same address is left as it was.
            var containerFound = false;
            // Uses the same four-field match as CoreFindContainerByLocation. The address's
            // SiteIndex is compared here directly, where the lookup compares it with the
            // location's ContainerIndex.
            var matches = containers.Where(c =>
                c.Address.ComponentType == address.ComponentType &&
                c.Address.SiteIndex == address.SiteIndex &&
                c.Address.GroupIndex == address.GroupIndex &&
                c.Address.SequenceIndex == address.SequenceIndex).ToList();
            var preferred = matches.FirstOrDefault(c => c.Cards != null && c.Cards.Count > 0);
            // Takes the first match holding at least one card if its ContainerId is non-null,
            // otherwise the first match. For example, matches [empty, 3 cards] give the second.
            // CoreGetPile reads through the same rule, so the write lands on the container whose
            // list the move read.
            var target = preferred != null && preferred.ContainerId != null ? preferred : matches.FirstOrDefault();

            for (int i = 0; i < containers.Count; i++)
            {
                // ReferenceEquals finds the exact object chosen above, not another container at
                // the same address. With no match, target is null, so containerFound stays false.
                if (target != null && ReferenceEquals(containers[i], target))
                {
                    // ToList gives the container its own list, so later changes to the caller's
                    // list, such as workingSourcePile, do not reach the stored state.
                    containers[i].Cards = cards.ToList(); // Direct update to original
                    containerFound = true;
                    break;
                }
            }

            if (!containerFound)
            {
                logger?.Invoke(null, $"[ERROR] UpdateContainerCards: Container not found at address {address}. " +
                    $"This indicates an initialization problem - all containers should exist before move operations.", 1);
                // No container is created on a miss; the caller gets false, and this call has
                // changed nothing.
                return false;
            }

            // Level 4 is LogLevel.Debug.
            logger?.Invoke(null, "[V2 FIXED] Updated container directly in original StateV2 (no copy created)", 4);
            return true;
        }


        /// <summary>
        /// Compares the four container coordinates only and ignores CardIndex, so two positions in
        /// one pile count as the same location.
        /// </summary>
        public static bool CoreIsSameLocation(CardLocation a, CardLocation b)
        {
            return a.ContainerIndex == b.ContainerIndex && a.GroupIndex == b.GroupIndex &&
                   a.SequenceIndex == b.SequenceIndex && a.ComponentType == b.ComponentType;
        }

        // Container/location operations

        public static ContainerDto CoreFindContainerByLocation(List<ContainerDto> containers, CardLocation location, LoggerDelegate? logger = null)
        {
            var matchingContainers = containers.Where(c =>
                c.Address.ComponentType == location.ComponentType &&
                c.Address.SiteIndex == location.ContainerIndex &&
                c.Address.GroupIndex == location.GroupIndex &&
                c.Address.SequenceIndex == location.SequenceIndex
            ).ToList();

            // With zero matches it logs at warning level 2 and returns null, which
            // CoreIsValidLocation treats as an invalid location.
            if (matchingContainers.Count == 0)
            {
                logger?.Invoke(null, $"[V2] FindContainerByLocation: No container found at coordinates (SiteIndex:{location.ContainerIndex}, GroupIndex:{location.GroupIndex}, SequenceIndex:{location.SequenceIndex})", 2);
                return null;
            }

            // More than one container can share an address; the first non-empty one is chosen,
            // and one with null Cards counts as empty, otherwise the first match is used.
            if (matchingContainers.Count > 1)
            {
                // Multiple containers found - prefer the one with cards (non-sentinel)
                var nonSentinelContainer = matchingContainers.FirstOrDefault(c => c.Cards != null && c.Cards.Count > 0);
                // A non-empty match with a null ContainerId is not chosen. The code falls through
                // to the first match, which may be an empty container.
                if (nonSentinelContainer != null && nonSentinelContainer.ContainerId != null)
                {
                    logger?.Invoke(null, $"[V2] FindContainerByLocation: Found {matchingContainers.Count} containers at 4-number address (ComponentType:{location.ContainerIndex}, GroupIndex:{location.GroupIndex}, SequenceIndex:{location.SequenceIndex}), selected one with {nonSentinelContainer.Cards.Count} cards", 4);
                    return nonSentinelContainer;
                }
                else
                {
                    logger?.Invoke(null, $"[V2] FindContainerByLocation: Found {matchingContainers.Count} containers at 4-number address (ComponentType:{location.ContainerIndex}, GroupIndex:{location.GroupIndex}, SequenceIndex:{location.SequenceIndex}), using first one", 4);
                }
            }

            // A single match is returned here directly, whatever its contents.
            return matchingContainers.First();
        }

        public static bool CoreIsValidLocation(List<ContainerDto> containers, CardLocation location, LoggerDelegate? logger)
        {
            // Valid only means at least one container matches; it says nothing about whether that
            // container holds cards.
            var invariants = CoreFindContainerByLocation(containers, location, logger);
            return invariants != null;
        }

        private static bool CoreValidateLocation(List<ContainerDto> containers, CardLocation location, LoggerDelegate? logger)
        {
            return CoreIsValidLocation(containers, location, logger);
        }



        public static List<Card> CoreGetPile(List<ContainerDto> containers, CardLocation location, LoggerDelegate? logger)
        {
            // Example: component type 2 shows its enum name followed by ":2-0-1-5@3" for site 0,
            // group 1, sequence 5 and card index 3.
            var locationMsg = $"{(ComponentType)location.ComponentType}:{location.ComponentType}-{location.ContainerIndex}-{location.GroupIndex}-{location.SequenceIndex}@{location.CardIndex}";

            // The address is resolved twice, once here and once below, so lookup messages can
            // appear twice per call.
            if (!CoreValidateLocation(containers, location, logger))
            {
                logger?.Invoke(null, $"[V2] [{locationMsg}] Location is invalid", 3);
                // The fresh empty list is tied to no container, so adding to it changes no state.
                return new List<Card>();
            }

            var container = CoreFindContainerByLocation(containers, location, logger);
            if (container?.Cards != null)
            {
                logger?.Invoke(null, $"[V2] [{locationMsg}] Returning {container.Cards.Count} cards", 3);
                // Callers get the live list. MovesHelper's Mutate replaces elements through it,
                // while CoreMoveCards copies it with ToList, so the stored pile stays as it is
                // until CoreUpdateContainerCards runs.
                return container.Cards; // Direct reference to V2's card list
            }

            logger?.Invoke(null, $"[V2] [{locationMsg}] Returning empty list", 3);
            // Reached when the matched container's Cards is null.
            return new List<Card>();
        }



        // Fine-grained move function: takes specific cards and moves them
        public static bool CoreMoveCards(StateV2 state, List<Card> cards, CardLocation source, CardLocation dest, LoggerDelegate? logger)
        {
            // Built from the destination, with ContainerIndex as the site index; it is used only
            // for the grid lookup.
            var destAddr = new ContainerAddress(dest.ComponentType, dest.ContainerIndex, dest.GroupIndex, dest.SequenceIndex);

            // Phase 3 Grid Materialisation: when the destination addresses a grid cell that is not
            // yet stored, materialise it on this move alone so CoreUpdateContainerCards below lands
            // rather than the move being rejected. If the cell is already stored we behave exactly
            // as before (CoreFindContainerByLocation returns it).
            var resolvedRuntime = SparseGridHost.RuntimeAt(state, destAddr);
            // A null runtime means the destination is not a grid address, so the move goes
            // straight to the list overload at the end.
            if (resolvedRuntime != null)
            {
                // Extracts two 10-bit fields from SequenceIndex: bits 15–24 and bits 5–14. For
                // example, SequenceIndex 98528 = (3 << 15) | (7 << 5) gives 3 and 7. A pair
                // outside the descriptor rejects the move before anything changes.
                if (!resolvedRuntime.Descriptor.Contains((dest.SequenceIndex >> 15) & 0x3ff, (dest.SequenceIndex >> 5) & 0x3ff))
                    return false;
                // If the cell is already stored, materialisation is skipped and the list overload
                // handles the move as usual.
                var alreadyMaterialised = CoreFindContainerByLocation(state.Containers, dest, logger) != null;
                if (!alreadyMaterialised)
                {
                    var sourcePileSeed = CoreGetPile(state.Containers, source, logger);
                    // The request is checked before materialising, so a move that would fail later
                    // does not reach MaterialiseCellUnguarded. It returns false for an empty
                    // request, a repeated GUID, or any card absent from the source pile. For
                    // example, [A, A] has one distinct GUID against a count of 2.
                    if (cards.Count == 0 ||
                        cards.Select(c => c.CardGuid).Distinct().Count() != cards.Count ||
                        cards.Any(c => !sourcePileSeed.Any(p => p.CardGuid == c.CardGuid)))
                        return false;
                    // Passes the same two fields computed for the Contains check, so the cell
                    // checked is the cell materialised.
                    new SparseGridHost(state).MaterialiseCellUnguarded(resolvedRuntime.GridGuid, (dest.SequenceIndex >> 15) & 0x3ff, (dest.SequenceIndex >> 5) & 0x3ff);
                }
            }

            // Both grid paths end here. The grid handling only decides whether the destination
            // exists before the generic move runs.
            return CoreMoveCards(state.Containers, cards, source, dest, logger);
        }

        // Fine-grained move function: takes specific cards and moves them
        public static bool CoreMoveCards(List<ContainerDto> containers, List<Card> cardsToMove, CardLocation source, CardLocation dest, LoggerDelegate? logger = null)
        {
            // The request summary is formatted only when a logger is given, so calls with a null
            // logger, as from MovesHelper, skip the string building.
            if (logger != null)
            {
                var expectedCardGuids = string.Join(", ", cardsToMove.Select(c => $"{c.DisplayName ?? $"{CardIdentity.RankOf(c)}/{CardIdentity.SuitOf(c)}"}[{c.CardGuid}]"));
                logger.Invoke(null, $"[V2] MoveCards: REQUESTED MOVE - {cardsToMove.Count} cards from {source} to {dest}", 3);
                logger.Invoke(null, $"[V2] MoveCards: REQUESTED CARDS - {expectedCardGuids}", 3);
            }

            // An invalid source gives an empty pile, so the first requested card misses and the
            // move returns false. With no cards requested, nothing misses.
            var sourcePile = CoreGetPile(containers, source, logger);
            if (logger != null)
            {
                logger.Invoke(null, $"[V2] MoveCards: Source pile has {sourcePile.Count} cards", 3);
            }

            // Read before the destination check; for an invalid destination this is an unattached
            // empty list, but the check below returns false before it is used.
            var destPile = CoreGetPile(containers, dest, logger);
            if (logger != null)
            {
                logger.Invoke(null, $"[V2] MoveCards: Dest pile has {destPile.Count} cards", 3);
            }

            // Validate destination container exists. A legitimately-absent destination is never
            // auto-created (v2): reject the move with state untouched.
            if (!CoreIsSameLocation(source, dest))
            {
                // Skipped when source and destination coincide. An invalid shared location then
                // fails through the source lookup instead.
                if (!CoreIsValidLocation(containers, dest, logger))
                {
                    if (logger != null)
                    {
                        logger.Invoke(null, $"[V2] MoveCards: ERROR - destination container does not exist at {dest} — move rejected, state untouched", 1);
                    }
                    return false;
                }
            }

            // Find and remove requested cards from source pile
            var foundCards = new List<Card>();
            // Removals happen on this copy. The stored list changes only when
            // CoreUpdateContainerCards replaces it.
            var workingSourcePile = sourcePile.ToList(); // Copy for manipulation

            foreach (var requestedCard in cardsToMove)
            {
                // Matches the first card with the requested GUID and removes it. A GUID requested
                // twice therefore finds nothing the second time, and the move fails.
                var indexInSource = workingSourcePile.FindIndex(c => c.CardGuid == requestedCard.CardGuid);
                if (indexInSource >= 0)
                {
                    // Get the exact V2 card from source
                    var v2Card = workingSourcePile[indexInSource];

                    // Requested attributes are meaningful when they carry ff/sl/grp markers
                    var requestOtherAttrs = requestedCard.OtherAttributes;
                    // Attribute text counts as meaningful when it contains "ff", "sl" or "grp"
                    // with the quote marks, so an unquoted occurrence does not match.
                    var hasMeaningfulAttributes = !string.IsNullOrEmpty(requestOtherAttrs) &&
                        (requestOtherAttrs.Contains("\"ff\"") || requestOtherAttrs.Contains("\"sl\"") || requestOtherAttrs.Contains("\"grp\""));

                    // V2 card already carries meaningful attributes (requested attributes non-null)
                    var v2HasAttributes = requestOtherAttrs != null && !string.IsNullOrEmpty(v2Card.OtherAttributes) &&
                        (v2Card.OtherAttributes.Contains("\"sl\"") || v2Card.OtherAttributes.Contains("\"ff\"") || v2Card.OtherAttributes.Contains("\"grp\""));

                    // Take requested attributes and face state when either side is meaningful
                    if (hasMeaningfulAttributes || v2HasAttributes)
                    {
                        // The stored card object is updated, not the request. The card placed in
                        // the destination keeps the stored card's identity with the request's
                        // attributes.
                        v2Card.OtherAttributes = requestOtherAttrs ?? "";
                        v2Card.IsFaceUp = requestedCard.IsFaceUp;
                    }


                    // foundCards keeps request order, and that is the order in which the cards are
                    // appended to the destination.
                    foundCards.Add(v2Card);
                    workingSourcePile.RemoveAt(indexInSource);

                    if (logger != null)
                    {
                        logger.Invoke(null, $"[V2] MoveCards: Found and removed card {v2Card.DisplayName ?? $"{CardIdentity.RankOf(v2Card)}/{CardIdentity.SuitOf(v2Card)}"}[{v2Card.CardGuid}] from source", 4);
                    }
                }
                else
                {
                    // Expected to occur when a card is moved twice in a turn, i.e. `draw` then `move hand`
                    if (logger != null)
                    {
                        logger.Invoke(null, $"[V2] MoveCards: Requested card {requestedCard.DisplayName ?? $"{CardIdentity.RankOf(requestedCard)}/{CardIdentity.SuitOf(requestedCard)}"}[{requestedCard.CardGuid}] not found in source pile — skipping (likely already moved by earlier step)", 2);
                    }

                    // Where the card actually lives now (best-effort) — the log states where
                    // the card physically is, not just which container we searched.
                    if (logger != null)
                    {
                        var actual = containers.FirstOrDefault(k => k != null && k.Cards != null &&
                            k.Cards.Any(cc => cc.CardGuid == requestedCard.CardGuid));
                        var where = actual != null
                            ? $"ct{actual.Address.ComponentType}-site{actual.Address.SiteIndex}-grp{actual.Address.GroupIndex}-seq{actual.Address.SequenceIndex} ({actual.Cards!.Count} cards)"
                            : "NOWHERE (card absent from every container)";
                        // Hard breadcrumb: names the card + source + actual location.
                        logger.Invoke(null, $"[V2] MoveCards MISS: '{requestedCard.DisplayName}'[{requestedCard.CardGuid}] expected in source {source} but is in {where}", 2);
                    }

                    // One miss fails the whole move. The working copy was never written back, so
                    // the stored piles are unchanged.
                    return false;
                }
            }

            // Verify we found all requested cards
            if (foundCards.Count != cardsToMove.Count)
            {
                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: ERROR - Found {foundCards.Count} cards but requested {cardsToMove.Count}", 1);
                }
                return false;
            }

            // Add cards to destination
            if (CoreIsSameLocation(source, dest))
            {
                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: Source and destination are the same, special case.", 3);
                }

                var containerAddr = new ContainerAddress(source.ComponentType, source.ContainerIndex, source.GroupIndex, source.SequenceIndex);
                // The remaining cards come first and the found cards are appended, so moved cards
                // go to the end in request order. Example: [A, B, C] moving [A] stores [B, C, A].
                var combinedCards = workingSourcePile.ToList();
                combinedCards.AddRange(foundCards);

                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: About to update container at {containerAddr} with {combinedCards.Count} cards", 3);
                }

                // Only one container update is needed here, since the remaining and moved cards
                // share one list.
                if (!CoreUpdateContainerCards(containers, containerAddr, combinedCards, logger))
                {
                    if (logger != null)
                    {
                        logger.Invoke(null, $"[ERROR] MoveCards: Failed to update container at {containerAddr}", 1);
                    }
                    return false;
                }

                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: Move completed successfully");
                }

                // Gets the requested cards rather than the stored ones; the check matches by GUID,
                // so both give the same result.
                CorePerformCardStateSanityCheck(containers, source, dest, cardsToMove, logger);
            }
            else
            {
                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: Source and destination are different, normal case.", 3);
                }

                // Update both piles
                var combinedDestCards = destPile.ToList();
                // The destination keeps its cards and gains the found ones at the end. Example:
                // destination [X] plus [A, B] becomes [X, A, B].
                combinedDestCards.AddRange(foundCards);

                var sourceAddr = new ContainerAddress(source.ComponentType, source.ContainerIndex, source.GroupIndex, source.SequenceIndex);
                var destAddr = new ContainerAddress(dest.ComponentType, dest.ContainerIndex, dest.GroupIndex, dest.SequenceIndex);

                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: About to update source container at {sourceAddr}", 3);
                }

                // The source is written first, then the destination. The destination's existence
                // was confirmed above, and both updates use the same selection rule.
                if (!CoreUpdateContainerCards(containers, sourceAddr, workingSourcePile, logger))
                {
                    if (logger != null)
                    {
                        logger.Invoke(null, $"[ERROR] MoveCards: Failed to update source container at {sourceAddr}", 1);
                    }
                    return false;
                }

                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: About to update dest container at {destAddr}", 3);
                }

                if (!CoreUpdateContainerCards(containers, destAddr, combinedDestCards, logger))
                {
                    if (logger != null)
                    {
                        logger.Invoke(null, $"[ERROR] MoveCards: Failed to update destination container at {destAddr}", 1);
                    }
                    return false;
                }

                if (logger != null)
                {
                    logger.Invoke(null, $"[V2] MoveCards: Move completed successfully");
                }

                // Runs only after both containers have been written, so it sees the final state of
                // the move.
                CorePerformCardStateSanityCheck(containers, source, dest, cardsToMove, logger);
            }

            // Reached only when every requested card was found and every container update
            // succeeded.
            return true;
        }
    }
}
