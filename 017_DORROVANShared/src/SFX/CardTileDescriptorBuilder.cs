/*
 * Turns a card's size, corner radii, background settings and list of blocks into one JSON object
 * for the SFX tile renderer; Build only serializes that object compactly. For each drawn block,
 * BuildObject turns card values bound to keywords into content, pip symbol and colour overrides,
 * and hands the block's own descriptor to BlockTileDescriptorBuilder. It then swaps texture guids
 * through the image resolver and derives a pixel pad from enabled effects and strokes.
 * IsElementV2Supported is a standalone check, not called by BuildObject.
 */
using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.SFX;
using DORROVAN.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.SFX;

/// <summary>
/// Builds the JSON descriptor for a whole card's SFX tile: card size and corners,
/// background, and one entry per visible block with its own descriptor and effects.
/// </summary>
public static class CardTileDescriptorBuilder
{
    /// <summary>One block of the card together with its layer opacity and blend mode.</summary>
    public readonly struct CardBlockInput
    {
        public readonly CardElementData Element;
        /// <summary>
        /// BuildObject skips a block whose opacity is zero or below.
        /// </summary>
        public readonly float LayerOpacity;
        public readonly BlendMode LayerBlendMode;

        public CardBlockInput(CardElementData element, float layerOpacity, BlendMode layerBlendMode)
        {
            Element = element;
            LayerOpacity = layerOpacity;
            LayerBlendMode = layerBlendMode;
        }
    }

    /// <summary>
    /// True when the element can be rendered by the card tile path: all of its position
    /// and size are in millimetres, and a pip block does not reference another pip
    /// block that carries its own symbol.
    /// </summary>
    public static bool IsElementV2Supported(CardElementData? element, IReadOnlyList<CardElementData>? allElements = null)
    {
        // A null element is reported as supported.
        if (element == null) return true;

        // The pip check runs only for a number element that has a pip layout and references some
        // other block, and only when the full element list is given; otherwise the unit check
        // alone decides.
        if (element is NumberElementData number
            && !string.IsNullOrEmpty(number.PipLayoutId)
            && !string.IsNullOrEmpty(number.ReferencePipBlockId)
            && number.ReferencePipBlockId != number.ElementId
            && allElements != null)
        {
            foreach (var candidate in allElements)
            {
                // Only the first element with the referenced id is examined; the break below stops
                // the search whether or not it disqualifies.
                if (candidate.ElementId != number.ReferencePipBlockId) continue;

                // Example: A references B, and B has a pip layout plus its own default symbol or
                // its own reference to C; A is then unsupported.
                if (candidate is NumberElementData reference
                    && !string.IsNullOrEmpty(reference.PipLayoutId)
                    && (!string.IsNullOrEmpty(reference.DefaultPipSymbolId) || !string.IsNullOrEmpty(reference.ReferencePipBlockId)))
                    return false;
                break;
            }
        }

        // Every one of the four lengths must be in millimetres, so a width in any other unit makes
        // the element unsupported.
        return element.PositionX.Unit == LengthUnit.Millimeters
            && element.PositionY.Unit == LengthUnit.Millimeters
            && element.Width.Unit == LengthUnit.Millimeters
            && element.Height.Unit == LengthUnit.Millimeters;
    }

    /// <summary>Raw card value bound to the element's keyword, matched by binding id or keyword id.</summary>
    public static string? ResolveContentOverride(CardElementData element, IReadOnlyList<CardValueEntry>? cardValues)
    {
        // Without card values or a keyword on the element, there is no override.
        if (cardValues == null || string.IsNullOrEmpty(element.KeywordId)) return null;

        foreach (var entry in cardValues)
        {
            // The first match wins even when its raw value is empty, unlike ResolveKeywordRaw,
            // which skips empty raws.
            if (entry.BindingId == element.KeywordId || entry.KeywordId == element.KeywordId)
                return entry.Raw;
        }
        return null;
    }

    /// <summary>First non-empty raw card value for the keyword.</summary>
    public static string? ResolveKeywordRaw(string? keywordId, IReadOnlyList<CardValueEntry>? cardValues)
    {
        if (string.IsNullOrEmpty(keywordId) || cardValues == null) return null;

        foreach (var entry in cardValues)
        {
            if (entry.KeywordId == keywordId && !string.IsNullOrEmpty(entry.Raw))
                return entry.Raw;
        }
        return null;
    }

    /// <summary>
    /// Colour of a block. Attribute-driven colours are taken from the card value of the
    /// keyword (a hex value, a "no colour" value, or the raw of the chosen keyword value);
    /// otherwise the block's own colour is used.
    /// </summary>
    public static DORROVANColor ResolveBlockColor(BlockColor blockColor, IReadOnlyList<CardValueEntry>? cardValues, KeywordManifest? keywordManifest)
    {
        // Fixed colours, and attribute colours with no card values, use the block's stored colour.
        if (!blockColor.IsAttributeDriven || cardValues == null) return blockColor.Color;

        foreach (var cv in cardValues)
        {
            // Only the first card value for the keyword is used: every path below either returns
            // or breaks out of the loop.
            if (cv.KeywordId != blockColor.KeywordId) continue;

            string raw = cv.Raw;
            // A "no colour" value becomes fully transparent black.
            if (ColorParseHelper.IsNoColorValue(raw)) return new DORROVANColor(0f, 0f, 0f, 0f);
            if (!string.IsNullOrEmpty(raw) && raw.StartsWith("#")) return DORROVANColor.FromHex(raw);
            // A raw that is neither "no colour" nor hex falls back to the chosen keyword value in
            // the manifest, which needs both a manifest and a value id.
            if (keywordManifest == null || string.IsNullOrEmpty(cv.KeywordValueId)) break;

            var keywordValue = keywordManifest.GetKeyword(cv.KeywordId)?.Values?.Find(v => v.Id == cv.KeywordValueId);
            if (keywordValue == null || string.IsNullOrEmpty(keywordValue.Raw)) break;
            if (ColorParseHelper.IsNoColorValue(keywordValue.Raw)) return new DORROVANColor(0f, 0f, 0f, 0f);
            // A manifest raw that is not hex leaves the block's stored colour in place.
            if (!keywordValue.Raw.StartsWith("#")) break;
            return DORROVANColor.FromHex(keywordValue.Raw);
        }

        return blockColor.Color;
    }

    /// <summary>
    /// Radii are written clockwise, starting from the top-left corner.
    /// </summary>
    private static JArray CornerRadiiArray(CardCornerRadii r)
        => new JArray(r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft);

    /// <summary>Compact JSON string of <see cref="BuildObject"/>.</summary>
    public static string Build(
        float cardWidthMm,
        float cardHeightMm,
        CardCornerRadii cornerRadii,
        float pxPerMm,
        float backgroundOpacity,
        BlendMode backgroundBlend,
        IReadOnlyList<CardBlockInput> blocks,
        float globalLightAngle = 135f,
        Func<string, ColorEntry>? gradientResolver = null,
        Func<string, string>? imageResolver = null,
        IReadOnlyList<CardValueEntry>? cardValues = null,
        KeywordManifest? keywordManifest = null,
        int targetWidthPx = 0,
        int targetHeightPx = 0,
        JObject? cutoutMask = null,
        float globalLightElevation = 30f)
        => BuildObject(cardWidthMm, cardHeightMm, cornerRadii, pxPerMm, backgroundOpacity, backgroundBlend, blocks,
                globalLightAngle, gradientResolver, imageResolver, cardValues, keywordManifest,
                targetWidthPx, targetHeightPx, cutoutMask, globalLightElevation)
            .ToString(Formatting.None);

    /// <summary>
    /// Card tile descriptor. Invisible blocks, blocks with no layer opacity and cutout
    /// blocks are skipped; texture guids in block content are passed through
    /// <paramref name="imageResolver"/>.
    /// </summary>
    public static JObject BuildObject(
        float cardWidthMm,
        float cardHeightMm,
        CardCornerRadii cornerRadii,
        float pxPerMm,
        float backgroundOpacity,
        BlendMode backgroundBlend,
        IReadOnlyList<CardBlockInput> blocks,
        float globalLightAngle = 135f,
        Func<string, ColorEntry>? gradientResolver = null,
        Func<string, string>? imageResolver = null,
        IReadOnlyList<CardValueEntry>? cardValues = null,
        KeywordManifest? keywordManifest = null,
        int targetWidthPx = 0,
        int targetHeightPx = 0,
        JObject? cutoutMask = null,
        float globalLightElevation = 30f)
    {
        // Every non-null element is collected, including invisible, zero-opacity and cutout ones,
        // so pip references from drawn blocks can still find blocks that are not drawn themselves.
        var allElements = new List<CardElementData>(blocks.Count);
        foreach (var block in blocks)
        {
            if (block.Element != null) allElements.Add(block.Element);
        }

        var blockArray = new JArray();
        foreach (var block in blocks)
        {
            var element = block.Element;
            // Output order follows input order, minus the skipped blocks.
            if (element == null || !element.IsVisible || block.LayerOpacity <= 0f || element is CutoutElementData) continue;

            string? contentOverride = ResolveContentOverride(element, cardValues);
            // Only number elements get a symbol override, taken from the first non-empty raw of
            // their pip symbol keyword; referenced elements resolve their content through the same
            // card values.
            var pipContext = new BlockTileDescriptorBuilder.PipBuildContext
            {
                SymbolOverride = element is NumberElementData number ? ResolveKeywordRaw(number.PipSymbolKeyword, cardValues) : null,
                AllElements = allElements,
                NestedContentOverride = referenceElement => ResolveContentOverride(referenceElement, cardValues),
            };

            // The colour callback closes over this card's values and manifest, so attribute-driven
            // colours inside the block descriptor follow ResolveBlockColor's rules.
            JObject descriptor = BlockTileDescriptorBuilder.BuildObject(
                element, pxPerMm, 1f, gradientResolver,
                blockColor => ResolveBlockColor(blockColor, cardValues, keywordManifest),
                contentOverride, pipContext, 1f);
            // Both the block's content and the content of a nested reference descriptor may carry
            // a texture guid; a missing level gives null, which ResolveTextureGuid ignores.
            ResolveTextureGuid(descriptor["content"], imageResolver);
            ResolveTextureGuid(descriptor["content"]?["refDescriptor"]?["content"], imageResolver);

            // Disabled effects are left out of the serialized list and of the overflow
            // calculation.
            var effects = new List<LayerEffectData>();
            var authoredEffects = element.Rendering?.Effects;
            if (authoredEffects != null)
            {
                foreach (var effect in authoredEffects)
                {
                    if (effect.enabled) effects.Add(effect);
                }
            }

            // The pad combines effect overflow, extra-stroke overflow and primary-stroke overflow,
            // converted to pixels at pxPerMm.
            SFXOverflowMm effectOverflow = SFXOverflowCalculator.Compute(effects, 1f);
            SFXOverflowMm strokeOverflow = SFXOverflowCalculator.ComputeStrokeOverflow(element.ExtraStrokes);
            int padPx = SFXOverflowCalculator.TilePadPx(effectOverflow, strokeOverflow,
                SFXOverflowCalculator.ComputePrimaryStrokeOverflowMm(element, 1f), pxPerMm);
            // Example: with one enabled effect and a computed pad of 0 the pad becomes 1; with no
            // effects a computed pad of -2 becomes 0.
            padPx = effects.Count > 0 ? Math.Max(1, padPx) : Math.Max(0, padPx);

            blockArray.Add(new JObject
            {
                ["xMm"] = element.PositionX.Value,
                ["yMm"] = element.PositionY.Value,
                ["rotationDegrees"] = element.RotationDegrees,
                ["layerOpacity"] = block.LayerOpacity,
                ["layerBlendMode"] = (int)block.LayerBlendMode,
                ["applyEffectsToBlock"] = element.Rendering?.ApplyEffectsToBlock ?? false,
                ["padPx"] = padPx,
                ["effectPxPerMm"] = pxPerMm,
                ["descriptor"] = descriptor,
                ["effects"] = EffectDataSerializer.Serialize(effects),
            });
        }

        // Corner radii are clamped to the card's width and height before they are written.
        var card = new JObject
        {
            ["widthMm"] = cardWidthMm,
            ["heightMm"] = cardHeightMm,
            ["pxPerMm"] = pxPerMm,
            ["cornerRadiiMm"] = CornerRadiiArray(cornerRadii.ClampToBox(cardWidthMm, cardHeightMm)),
            ["globalLightAngle"] = globalLightAngle,
            ["globalLightElevation"] = globalLightElevation,
            ["background"] = new JObject
            {
                ["opacity"] = backgroundOpacity,
                ["blendMode"] = (int)backgroundBlend,
            },
            ["blocks"] = blockArray,
        };

        // Target size is written only when both dimensions are positive; a single zero omits both
        // keys.
        if (targetWidthPx > 0 && targetHeightPx > 0)
        {
            card["targetWidthPx"] = targetWidthPx;
            card["targetHeightPx"] = targetHeightPx;
        }

        if (cutoutMask != null)
        {
            card["cutoutMask"] = cutoutMask;
        }

        return card;
    }

    /// <summary>
    /// Replaces the guid in place with the resolver's result, keeping the original guid when the
    /// resolver returns null; without a guid or a resolver the content stays unchanged.
    /// </summary>
    private static void ResolveTextureGuid(JToken? content, Func<string, string>? imageResolver)
    {
        string? textureGuid = (string?)content?["textureGuid"];
        if (!string.IsNullOrEmpty(textureGuid) && imageResolver != null)
        {
            content!["textureGuid"] = imageResolver(textureGuid) ?? textureGuid;
        }
    }
}
