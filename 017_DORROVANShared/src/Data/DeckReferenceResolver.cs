using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Resolves a deck reference (element id or legacy path) to the matching deck block.
    /// </summary>
    public static class DeckReferenceResolver
    {
        /// <summary>
        /// Resolve deck ref (element id, or deck definition/release envelope path) to the matching deck element.
        /// Returns null if not found.
        /// </summary>
        public static DeckElementData Resolve(System.Collections.Generic.IEnumerable<CardElementData> elements, string deckRef)
        {
            // Null or empty refs and a null collection both return null, never throwing.
            if (string.IsNullOrEmpty(deckRef) || elements == null)
                return null;

            // An element-id match anywhere wins over a path match, so the first path match is held
            // only as a fallback until the scan ends.
            DeckElementData legacyPathMatch = null;
            foreach (var e in elements)
            {
                if (e is DeckElementData deck)
                {
                    if (deck.ElementId == deckRef)
                        return deck;
                    if (legacyPathMatch == null &&
                        (MatchesPath(deck.DeckDefinitionEnvelopePath, deckRef) ||
                         MatchesPath(deck.DeckReleaseEnvelopePath, deckRef)))
                        legacyPathMatch = deck;
                }
            }

            return legacyPathMatch;
        }

        /// <summary>
        /// Same as <see cref="Resolve"/> but returns the element id string, or the ref itself (empty if null) if not found.
        /// </summary>
        public static string ResolveElementId(System.Collections.Generic.IEnumerable<CardElementData> elements, string deckRef)
        {
            var deck = Resolve(elements, deckRef);
            // With no match the input ref is returned unchanged, so callers cannot tell a resolved
            // id from a dangling one by value.
            return deck?.ElementId ?? deckRef ?? "";
        }

        /// <summary>
        /// Resolves the active deck for a given block element.
        /// A deck block resolves to itself; an explicit ref takes priority next; otherwise falls back to the first
        /// Custom-source deck element in the provided element collection.
        /// </summary>
        public static (string deckId, bool isCustom) ResolveForPreview(CardElementData blockElement, IReadOnlyList<CardElementData> elements)
        {
            // A deck block always resolves to itself, whatever refs it holds.
            if (blockElement is DeckElementData deckTarget)
                return (deckTarget.ElementId ?? "", deckTarget.DeckSourceKind == DeckSourceKind.Custom);

            var explicitRef = blockElement switch
            {
                LandingPadElementData lp => lp.CardSizeSourceDeckElementId,
                GridElementData grid => grid.CardSizeSourceDeckElementId,
                _ => ""
            };

            // A non-empty explicit ref that fails to resolve does not fall back to the first
            // custom deck. It returns the ref with isCustom false.
            if (!string.IsNullOrEmpty(explicitRef))
            {
                var resolved = Resolve(elements, explicitRef);
                if (resolved != null)
                    return (resolved.ElementId ?? "", resolved.DeckSourceKind == DeckSourceKind.Custom);
                // Dangling reference — nothing to apply.
                return (explicitRef, false);
            }

            // Only Custom-source decks are considered; returns ("", false) when there are none or
            // elements is null.
            var custom = elements?.OfType<DeckElementData>().FirstOrDefault(d => d.DeckSourceKind == DeckSourceKind.Custom);
            return (custom?.ElementId ?? "", custom != null);
        }

        /// <summary>
        /// Comparison ignores case; an empty stored path never matches.
        /// </summary>
        private static bool MatchesPath(string path, string deckRef)
        {
            return !string.IsNullOrEmpty(path) &&
                   string.Equals(path, deckRef, StringComparison.OrdinalIgnoreCase);
        }
    }
}
