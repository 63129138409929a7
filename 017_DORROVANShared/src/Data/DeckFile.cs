/*
 * Describes a deck definition: card size and corners, a list of colour names with hex values, and
 * cards that each have a quantity, a front image and typed attributes.
 * UpdateReferencesForDuplication rewrites a copied deck in place for a target catalog. It maps
 * DeckGuid through the translation dictionary, and passes the back image path, each card's front
 * image path and each Image or Symbol attribute value through DuplicationHelper.UpdateAssetKey,
 * keeping any non-null result. Its return value tells whether any single field changed.
 */
using DORROVAN.Shared.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Root object for deck definition.
    /// </summary>
    [Serializable]
    public class DeckFile : IDuplicatable
    {
        public string DeckGuid = string.Empty;
        public string DeckName = string.Empty;
        public string BackImageAssetPath = string.Empty;
        public float CardWidthMm;
        public float CardHeightMm;
        /// <summary>
        /// Nothing in this type reads this flag or the four radii below; they are stored as given.
        /// </summary>
        public bool HasCornerRadiiMm;
        public float TopLeftCornerRadiusMm;
        public float TopRightCornerRadiusMm;
        public float BottomRightCornerRadiusMm;
        public float BottomLeftCornerRadiusMm;
        public List<ColorHexPair> ColorHex = new List<ColorHexPair>();
        public List<DeckCard> DeckCards = new List<DeckCard>();

        /// <summary>
        /// Updates DeckGuid, asset paths, and translates within-catalog references using the dictionary.
        /// </summary>
        /// <param name="guidTranslations">Dictionary mapping old GUIDs to new GUIDs</param>
        /// <param name="sourceCatalogUid">Catalog UID of the source deck</param>
        /// <param name="targetCatalogUid">Catalog UID of the target deck</param>
        /// <returns>True if any references were updated</returns>
        public bool UpdateReferencesForDuplication(
            IDictionary<string, string> guidTranslations,
            string sourceCatalogUid,
            string targetCatalogUid)
        {
            // The flag starts false and is only ever set to true, so one changed field anywhere
            // makes the whole call return true.
            bool updated = false;

            // Update DeckGuid
            string newDeckGuid;
            // guidTranslations is dereferenced whenever DeckGuid is non-empty, so it must not be
            // null. A key that is missing, or that maps to null, leaves DeckGuid unchanged.
            if (!string.IsNullOrEmpty(DeckGuid) && guidTranslations.TryGetValue(DeckGuid, out newDeckGuid) && newDeckGuid != null)
            {
                DeckGuid = newDeckGuid;
                updated = true;
            }

            // Update BackImageAssetPath
            var newBackPath = DuplicationHelper.UpdateAssetKey(BackImageAssetPath, guidTranslations, targetCatalogUid);
            // A null result leaves the existing path as it is.
            if (newBackPath != null)
            {
                BackImageAssetPath = newBackPath;
                updated = true;
            }

            // Update DeckCards
            if (DeckCards != null)
            {
                foreach (var card in DeckCards)
                {
                    // Null entries in DeckCards, and null attributes below, are skipped instead of
                    // throwing.
                    if (card != null)
                    {
                        // Update card front image asset path
                        var newCardFront = DuplicationHelper.UpdateAssetKey(card.FrontImageAssetPath, guidTranslations, targetCatalogUid);
                        if (newCardFront != null)
                        {
                            card.FrontImageAssetPath = newCardFront;
                            updated = true;
                        }

                        // Update card attributes of Image/Symbol type
                        if (card.Attributes != null)
                        {
                            foreach (var attribute in card.Attributes)
                            {
                                // Only Image and Symbol attributes are treated as asset keys;
                                // values of every other attribute type are left untouched.
                                if (attribute != null && (attribute.Type == DeckAttributeType.Image || attribute.Type == DeckAttributeType.Symbol))
                                {
                                    var newValue = DuplicationHelper.UpdateAssetKey(attribute.Value, guidTranslations, targetCatalogUid);
                                    if (newValue != null)
                                    {
                                        attribute.Value = newValue;
                                        updated = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // For example, a deck whose GUID is absent from the dictionary, but whose single
            // Symbol attribute gets a new key, returns true with only that attribute changed.
            return updated;
        }
    }

    /// <summary>
    /// Color display mapping.
    /// </summary>
    [Serializable]
    public class ColorHexPair
    {
        public string Name = string.Empty;
        public string Hex = string.Empty;
    }

    /// <summary>
    /// Card definition in deck.
    /// </summary>
    [Serializable]
    public class DeckCard
    {
        public int Quantity;
        public string Id = string.Empty;
        public string FrontImageAssetPath = string.Empty;
        public List<DeckAttribute> Attributes = new List<DeckAttribute>();
    }

    /// <summary>
    /// Card attribute for deck semantics.
    /// </summary>
    [Serializable]
    public class DeckAttribute
    {
        public DeckAttributeType Type;
        public string Key = string.Empty;
        public string Value = string.Empty;
        /// <summary>
        /// -1 is the default both here and for the constructor's valueIndex parameter when no index
        /// is given.
        /// </summary>
        public int ValueIndex = -1;

        public DeckAttribute()
        {
        }

        /// <summary>
        /// Stores the arguments as given, so a null key or value replaces the empty-string
        /// defaults.
        /// </summary>
        public DeckAttribute(string key, string value, DeckAttributeType type, int valueIndex = -1)
        {
            Key = key;
            Value = value;
            Type = type;
            ValueIndex = valueIndex;
        }
    }
}
