using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Describes a single additional variable reference found on a card element.
    /// </summary>
    public readonly struct AdditionalAttributeInfo
    {
        public string Label { get; }
        public string Value { get; }

        /// <summary>
        /// Human-readable display value resolved from the keyword manifest.
        /// Defaults to the raw keyword ID when no manifest is available or the keyword ID is not found.
        /// </summary>
        public string DisplayValue { get; }

        public AdditionalAttributeCategory Category { get; }

        public AdditionalAttributeInfo(string label, string value, AdditionalAttributeCategory category,
            string displayValue = null)
        {
            Label = label;
            Value = value;
            // A null display value falls back to the raw value, so DisplayValue is never null
            // unless Value is.
            DisplayValue = displayValue ?? value;
            Category = category;
        }
    }

    /// <summary>
    /// Detects variable references (pip symbol keywords, keyword and color set bindings) on a card element.
    /// </summary>
    public static class AdditionalBlockAttributeDetector
    {
        /// <summary>
        /// Returns a list of additional variable references found on the element.
        /// </summary>
        /// <param name="element">The element to inspect.</param>
        /// <param name="keywordManifest">
        /// Optional keyword manifest used to resolve human-readable keyword names.
        /// When null, <see cref="AdditionalAttributeInfo.DisplayValue"/> falls back to the raw keyword ID.
        /// </param>
        public static List<AdditionalAttributeInfo> Detect(CardElementData element, KeywordManifest keywordManifest = null)
        {
            var results = new List<AdditionalAttributeInfo>();
            if (element == null) return results;

            // Pip symbol keyword
            if (element is NumberElementData numberElement && !string.IsNullOrEmpty(numberElement.PipSymbolKeyword))
                results.Add(new AdditionalAttributeInfo(
                    "Pip symbol",
                    numberElement.PipSymbolKeyword, AdditionalAttributeCategory.PipSymbolKeyword));

            // Bindings that live directly on the element rather than on a sub-component.
            // IsNoColorFill / IsNoColorStroke suppress them when true.
            if (element.HasCustomFillColor && !element.IsNoColorFill)
                CheckBlockColorField(element.CustomFillColor, "Fill color", results, keywordManifest);
            // CustomStroke is only read when HasCustomStroke is true, and the "no color" flags win
            // over an existing binding.
            if (element.HasCustomStroke && !element.IsNoColorStroke)
                CheckBlockColorField(element.CustomStroke.color, "Stroke color", results, keywordManifest);

            // Sub-component BlockColor fields of the specific element types.
            switch (element)
            {
                case TextElementData textElement:
                    CheckBlockColorField(textElement.FontColor, "Font color", results, keywordManifest);
                    break;

                case NumberElementData numberElement2:
                    // This and the pip-symbol check above both fire for a number element, so it
                    // can report several entries.
                    CheckBlockColorField(numberElement2.NumberColor, "Font color", results, keywordManifest);
                    if (numberElement2.UseCustomSvgFillColor)
                        CheckBlockColorField(numberElement2.SvgFillColor, "Pip fill color", results, keywordManifest);
                    if (numberElement2.UseCustomSvgStroke)
                        CheckBlockColorField(numberElement2.SvgStrokeColor, "Pip stroke color", results, keywordManifest);
                    break;

                case SymbolElementData symbolElement:
                    CheckBlockColorField(symbolElement.TintColor, "Tint color", results, keywordManifest);
                    if (symbolElement.UseCustomSvgFillColor)
                        CheckBlockColorField(symbolElement.SvgFillColor, "SVG fill color", results, keywordManifest);
                    if (symbolElement.UseCustomSvgStroke)
                        CheckBlockColorField(symbolElement.SvgStrokeColor, "SVG stroke color", results, keywordManifest);
                    break;

                case ImageElementData imageElement:
                    CheckBlockColorField(imageElement.TintColor, "Tint color", results, keywordManifest);
                    break;
            }

            return results;
        }

        /// <summary>
        /// Convenience predicate — returns true when at least one additional variable reference exists on the element.
        /// </summary>
        public static bool HasAdditionalAttributes(CardElementData element) =>
            Detect(element, null).Count > 0;

        // ── Private helpers ──────────────────────────────────────────────────────

        private static void CheckBlockColorField(BlockColor blockColor, string label,
            List<AdditionalAttributeInfo> results, KeywordManifest keywordManifest = null)
        {
            // Any non-empty KeywordId counts, with or without a value id, and is reported as
            // ColorSet. An attribute-driven color never reports its color set, because this branch
            // wins over the one below.
            if (blockColor.IsKeywordColorDriven || blockColor.IsAttributeDriven)
            {
                // A null KeywordId cannot reach this line, since the branch needs it non-empty;
                // the coalesce only keeps rawId non-null.
                string rawId = blockColor.KeywordId ?? string.Empty;
                string resolvedName = null;
                if (keywordManifest != null)
                {
                    var entry = keywordManifest.GetKeyword(rawId);
                    if (entry != null && !string.IsNullOrEmpty(entry.Name))
                        resolvedName = entry.Name;
                }
                results.Add(new AdditionalAttributeInfo(label, rawId, AdditionalAttributeCategory.ColorSet, resolvedName));
            }
            else if (blockColor.IsColorSetDriven)
            {
                // Only the set id is reported, never a display name, since the manifest lookup
                // covers keywords only.
                string colorSetId = blockColor.ColorSetRef.ColorSetId ?? string.Empty;
                results.Add(new AdditionalAttributeInfo(label, colorSetId, AdditionalAttributeCategory.ColorSet));
            }
        }
    }
}
