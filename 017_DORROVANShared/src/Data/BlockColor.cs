using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Unified color structure that supports both direct colors, attribute-driven colors, and texture-driven colors.
    /// This is a struct - no null references, default is always valid (white with no keyword or texture).
    /// </summary>
    [Serializable]
    public struct BlockColor
    {
        public DORROVANColor Color;

        [NonSerialized]
        private string m_UiGuid; // WARNING: this object gets copied! must be generated on demand

        [JsonIgnore]
        public string UiGuid => string.IsNullOrEmpty(m_UiGuid) ? m_UiGuid = Guid.NewGuid().ToString() : m_UiGuid;

        /// <summary>
        /// If set, this color is driven by a card attribute (keywordId).
        /// </summary>
        public string KeywordId;

        /// <summary>
        /// The keyword value ID to look up the color from the keyword manifest (separate from the base color).
        /// When set together with <see cref="KeywordId"/>, the SDK resolves the attribute color via
        /// <see cref="KeywordManifest.GetKeywordValueColor"/>.
        /// </summary>
        public string KeywordValueId;

        /// <summary>
        /// If set, this color is driven by a texture asset (e.g., gradient).
        /// </summary>
        public string TextureGuid;

        /// <summary>
        /// If set, this color is driven by a shared ColorEntry (library or color set).
        /// </summary>
        public ColorEntryReference ColorEntryRef;

        /// <summary>
        /// If non-empty, this color is a live reference to a slot on another card element.
        /// Rendering code resolves the current color via <see cref="Resolve"/>; the stored
        /// <see cref="Color"/> field serves as a fallback when the referenced element cannot be found.
        /// </summary>
        public string ReferenceBlockId;

        /// <summary>Which slot on the referenced element to read when <see cref="ReferenceBlockId"/> is set.</summary>
        public ColorSlot ReferenceSlot;

        /// <summary>
        /// If set, the inheriting layout overlays live color values from the referenced color set.
        /// </summary>
        public ColorSetReference ColorSetRef;

        #region Constructors

        public static BlockColor FromColor(DORROVANColor color)
        {
            var i = new BlockColor { Color = color, KeywordId = null };
            // Reads UiGuid once so the id is created before the struct is copied out; otherwise
            // each copy would make its own.
            _ = i.UiGuid;
            return i;
        }

        public static BlockColor FromKeywordId(string keywordId, DORROVANColor defaultColor = default)
        {
            // Default here means transparent black. With the tolerance equality, a passed-in Clear
            // also turns into White.
            if (defaultColor == default)
                defaultColor = DORROVANColor.White;
            var i = new BlockColor { Color = defaultColor, KeywordId = keywordId };
            _ = i.UiGuid;
            return i;
        }

        /// <summary>
        /// Creates a <see cref="BlockColor"/> driven by a keyword color value.
        /// The <paramref name="cachedColor"/> is the current resolved color and is stored
        /// as a fallback; the SDK will re-resolve it at draw-time via
        /// <see cref="KeywordManifest.GetKeywordValueColor"/>.
        /// </summary>
        public static BlockColor FromKeywordColor(string keywordId, string keywordValueId, DORROVANColor cachedColor)
        {
            var i = new BlockColor
            {
                Color = cachedColor,
                KeywordId = keywordId,
                KeywordValueId = keywordValueId,
                TextureGuid = null,
                ColorEntryRef = ColorEntryReference.Empty
            };
            _ = i.UiGuid;
            return i;
        }

        /// <summary>
        /// Creates a <see cref="BlockColor"/> backed directly by a gradient ColorEntry.
        /// </summary>
        /// <param name="folderId">Library folder containing the entry.</param>
        /// <param name="entryId">ColorEntry id.</param>
        /// <param name="fallbackColor">Fallback / preview colour.</param>
        /// <returns>Configured <see cref="BlockColor"/>.</returns>
        public static BlockColor FromGradientSwatch(string folderId, string entryId, DORROVANColor fallbackColor)
        {
            if (fallbackColor.Equals(default(DORROVANColor)))
                fallbackColor = DORROVANColor.White;

            var i = new BlockColor
            {
                Color = fallbackColor,
                ColorEntryRef = ColorEntryReference.FromColorFolder(folderId, entryId)
            };
            _ = i.UiGuid;
            return i;
        }

        /// <summary>
        /// Creates a <see cref="BlockColor"/> that references a slot on another element in the same card.
        /// </summary>
        /// <param name="referenceBlockId">Id of the element to read from.</param>
        /// <param name="slot">Which property on that element to read.</param>
        /// <param name="fallbackColor">Colour to use when the referenced element cannot be resolved.</param>
        /// <returns>Configured <see cref="BlockColor"/>.</returns>
        public static BlockColor FromBlockReference(
            string referenceBlockId,
            ColorSlot slot,
            DORROVANColor fallbackColor = default)
        {
            if (fallbackColor.Equals(default(DORROVANColor)))
                fallbackColor = DORROVANColor.White;

            var i = new BlockColor
            {
                Color = fallbackColor,
                ReferenceBlockId = referenceBlockId,
                ReferenceSlot = slot
            };
            _ = i.UiGuid;
            return i;
        }

        #endregion

        #region Block Reference Resolution

        /// <summary>Maximum depth when following chains of block references to avoid infinite loops.</summary>
        public const int MaxReferenceDepth = 8;

        /// <summary>
        /// Resolves the effective color for this <see cref="BlockColor"/> instance.
        /// For block-reference-driven colors, delegates to <paramref name="resolver"/> using
        /// <see cref="ReferenceBlockId"/> and <see cref="ReferenceSlot"/> (with recursion guard).
        /// For all other color types, returns the cached <see cref="Color"/> unchanged.
        /// </summary>
        /// <param name="resolver">Implementation that delegates to the block editor controller.</param>
        /// <param name="depth">Internal recursion counter — callers should leave at zero.</param>
        /// <returns>The resolved <see cref="DORROVANColor"/>.</returns>
        public DORROVANColor Resolve(IBlockResolver? resolver, int depth = 0)
        {
            // A chain stops at depth 8 and returns the color at that level, so a cycle between
            // blocks ends with a fallback instead of overflowing the stack.
            if (!IsBlockReferenceDriven || resolver == null || depth >= MaxReferenceDepth)
                return Color;
            var resolved = resolver.TryGetBlockColor(ReferenceBlockId, ReferenceSlot);
            // A resolver result of null means the referenced block is gone, so the stored Color is
            // used as the fallback.
            return resolved?.Resolve(resolver, depth + 1) ?? Color;
        }

        /// <summary>
        /// Looks up the gradient of the ColorEntry this color references, if any.
        /// </summary>
        /// <param name="colorEntryLookup">Resolves a ColorEntry id to its entry.</param>
        /// <param name="gradient">The gradient when found; otherwise null.</param>
        /// <returns>True when the referenced entry is a gradient with data.</returns>
        public bool TryGetGradient(Func<string, ColorEntry> colorEntryLookup, out GradientData gradient)
        {
            gradient = null;
            if (colorEntryLookup == null)
                return false;
            // Only the entry id is used; the folder or set part of the reference plays no role in
            // this lookup.
            if (!ColorEntryRef.IsValid || string.IsNullOrEmpty(ColorEntryRef.ColorEntryId))
                return false;
            ColorEntry entry = colorEntryLookup(ColorEntryRef.ColorEntryId);
            if (entry == null || entry.Kind != ColorEntryKind.Gradient || entry.Gradient == null)
                return false;
            gradient = entry.Gradient;
            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets whether this color is driven by an attribute.
        /// </summary>
        public bool IsAttributeDriven => !string.IsNullOrEmpty(KeywordId);

        /// <summary>
        /// Gets whether this color is driven by a keyword color value (both keywordId and keywordValueId set).
        /// In this state <see cref="Color"/> holds the last resolved cached color and the SDK will
        /// re-resolve it from the KeywordManifest at draw-time.
        /// </summary>
        public bool IsKeywordColorDriven => !string.IsNullOrEmpty(KeywordId) && !string.IsNullOrEmpty(KeywordValueId);

        /// <summary>
        /// Gets whether this color is driven by a texture asset.
        /// </summary>
        public bool IsTextureDriven => !string.IsNullOrEmpty(TextureGuid);

        /// <summary>
        /// Gets whether this color is a live reference to a slot on another card element.
        /// </summary>
        public bool IsBlockReferenceDriven => !string.IsNullOrEmpty(ReferenceBlockId);

        /// <summary>
        /// Gets whether this color is backed by a package ColorEntry (library or color set).
        /// </summary>
        [Obsolete("Use IsKeywordColorDriven instead.")]
        public bool IsColorEntryDriven => ColorEntryRef.IsValid;

        /// <summary>
        /// Gets whether this color derives from a color set reference.
        /// </summary>
        [Obsolete("Use IsKeywordColorDriven instead.")]
        public bool IsColorSetDriven => ColorSetRef.IsValid;

        /// <summary>
        /// Returns true when the color needs to be masked/blended with a texture.
        /// </summary>
        public bool RequiresMasking => IsTextureDriven;

        #endregion

        #region Factory Methods

        /// <summary>
        /// Creates a BlockColor from a ColorEntry reference with a cached colour.
        /// </summary>
        [Obsolete("Use FromKeywordColor instead.")]
        public static BlockColor FromColorEntry(ColorEntryReference reference, DORROVANColor cachedColor)
        {
            var i = new BlockColor
            {
                Color = cachedColor,
                KeywordId = null,
                TextureGuid = null,
                ColorEntryRef = reference
            };
            _ = i.UiGuid;
            return i;
        }

        /// <summary>
        /// Creates a BlockColor driven by a color set reference.
        /// When <paramref name="colorEntryId"/> is provided, a parallel <see cref="ColorEntryReference"/>
        /// is set from the same color set for targeted gradient ColorEntry lookup.
        /// </summary>
        [Obsolete("Use FromKeywordColor instead.")]
        public static BlockColor FromColorSetReference(
            string colorSetId, DORROVANColor defaultColor, string colorEntryId = null)
        {
            var i = new BlockColor
            {
                Color = defaultColor,
                KeywordId = null,
                TextureGuid = null,
                ColorSetRef = ColorSetReference.FromColorSet(colorSetId)
            };
            // The set reference is always set, but the entry reference only when an entry id is
            // given; only that entry reference drives TryGetGradient.
            if (!string.IsNullOrEmpty(colorEntryId))
                i.ColorEntryRef = ColorEntryReference.FromColorSet(colorSetId, colorEntryId);
            _ = i.UiGuid;
            return i;
        }

        #endregion

        #region Conversion and Utility Methods

        /// <summary>
        /// Implicitly converts BlockColor to DORROVANColor (for backward compatibility).
        /// </summary>
        public static implicit operator DORROVANColor(BlockColor blockColor) => blockColor.Color;

        /// <summary>
        /// Implicitly converts DORROVANColor to BlockColor (for backward compatibility).
        /// </summary>
        public static implicit operator BlockColor(DORROVANColor color)
        {
            var i = new BlockColor { Color = color, KeywordId = null };
            _ = i.UiGuid;
            return i;
        }

        /// <summary>
        /// Converts to CSS rgba() format string.
        /// </summary>
        public string ToCssColor()
        {
            return Color.ToCssRgba();
        }

        /// <summary>
        /// Updates asset GUIDs when duplicating a catalog.
        /// </summary>
        /// <param name="guidTranslations">Dictionary mapping old GUIDs to new GUIDs</param>
        /// <param name="sourceCatalogUid">Original packageUid</param>
        /// <param name="targetCatalogUid">New packageUid for cross-catalog association</param>
        /// <returns>True if this BlockColor required updating</returns>
        public bool UpdateReferencesForDuplication(
            IDictionary<string, string> guidTranslations,
            string sourceCatalogUid,
            string targetCatalogUid)
        {
            if (string.IsNullOrEmpty(TextureGuid))
                return false;
            // Matching is by substring over the whole key, not by exact key; sourceCatalogUid is
            // not used.
            string updatedGuid = DuplicationHelper.UpdateAssetKey(TextureGuid, guidTranslations, targetCatalogUid);
            if (updatedGuid != null && updatedGuid != TextureGuid)
            {
                TextureGuid = updatedGuid;
                return true;
            }
            return false;
        }

        #endregion

        public override bool Equals(object obj)
        {
            // UiGuid is left out, so copies with different UI ids still compare equal. Color
            // compares with tolerance, but the hash below hashes exact floats.
            return obj is BlockColor bc && Color.Equals(bc.Color) && KeywordId == bc.KeywordId
                && KeywordValueId == bc.KeywordValueId
                && TextureGuid == bc.TextureGuid
                && ColorEntryRef.Equals(bc.ColorEntryRef)
                && ColorSetRef.Equals(bc.ColorSetRef)
                && ReferenceBlockId == bc.ReferenceBlockId
                && ReferenceSlot == bc.ReferenceSlot;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + Color.GetHashCode();
                hash = hash * 31 + (KeywordId?.GetHashCode() ?? 0);
                hash = hash * 31 + (KeywordValueId?.GetHashCode() ?? 0);
                hash = hash * 31 + (TextureGuid?.GetHashCode() ?? 0);
                hash = hash * 31 + ColorEntryRef.GetHashCode();
                hash = hash * 31 + ColorSetRef.GetHashCode();
                hash = hash * 31 + (ReferenceBlockId?.GetHashCode() ?? 0);
                hash = hash * 31 + (int)ReferenceSlot;
                return hash;
            }
        }

        public static bool operator ==(BlockColor left, BlockColor right) 
        {
            return left.Equals(right);
        }

        public static bool operator !=(BlockColor left, BlockColor right) 
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            // The checks run in priority order: a block reference hides a keyword, and a keyword
            // color hides a texture.
            if (IsBlockReferenceDriven)
                return $"BlockColor(Ref: {ReferenceBlockId}/{ReferenceSlot}, Fallback: {Color})";
            if (IsKeywordColorDriven)
                return $"BlockColor(Keyword: {KeywordId}, Value: {KeywordValueId}, Color: {Color})";
            if (IsTextureDriven)
                return $"BlockColor(Texture: {TextureGuid}, Color: {Color})";
            if (IsAttributeDriven)
                return $"BlockColor(Keyword: {KeywordId}, Color: {Color})";
            return $"BlockColor(Color: {Color})";
        }
    }
}
