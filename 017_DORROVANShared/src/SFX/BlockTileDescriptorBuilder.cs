/*
 * Turns one card element into a JSON object of millimetre measurements for a tile compositor.
 * BuildObject writes the element's size, shape outline, fill and strokes, then a content block
 * chosen by the element's runtime type, and Build only serialises that object on one line. Text,
 * label and number content goes through TextContent, images and symbols become image content, and
 * each branch ends in ApplyContentLayout for the content box and flips. A number with a pip layout
 * may instead get pip content from TryBuildPips, which can call back into BuildObject once to
 * embed another element of the card as the pip symbol. Solid colours pass through an optional
 * resolver that falls back to each BlockColor's own Color.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Geometry;

namespace DORROVAN.Shared.SFX
{
    /// <summary>
    /// Serialises a <see cref="CardElementData"/> to a JSON descriptor the UMod
    /// three-layer tile compositor can consume. All dimensions are millimetres; the
    /// compositor converts to a pixmap using the supplied pixels-per-millimetre value.
    /// </summary>
    public static class BlockTileDescriptorBuilder
    {
        /// <summary>
        /// <paramref name="contentOverride"/>, when non-null, replaces the element's own
        /// text/number/svg reference (used to render an expression's resolved value instead
        /// of its authored <c>{...}</c> template). It never changes the element itself.
        /// </summary>
        public static string Build(CardElementData element, float pxPerMm,
            float fontScaleMultiplier = 1f,
            Func<string, ColorEntry> gradientResolver = null,
            Func<BlockColor, DORROVANColor> colorResolver = null,
            string contentOverride = null,
            PipBuildContext pipContext = null,
            float minFontPx = 6f) =>
            BuildObject(element, pxPerMm, fontScaleMultiplier, gradientResolver, colorResolver, contentOverride, pipContext, minFontPx).ToString(Formatting.None);

        /// <summary>
        /// Returns pip content for a number element, or null so the caller falls back to plain
        /// text. Null comes back when there is no pip layout id, when there is neither a default
        /// pip symbol nor a bound block, or when ResolvePipLayout fails. The bound block is the
        /// first element in ctx.AllElements whose ElementId equals ReferencePipBlockId; a number
        /// pointing at itself, or a call without a context or element list, never binds.
        /// </summary>
        private static JObject TryBuildPips(NumberElementData num, string content, float pxPerMm,
            Func<string, ColorEntry> gradientResolver, Func<BlockColor, DORROVANColor> resolve,
            PipBuildContext ctx, float minFontPx = 6f)
        {
            CardElementData bound = null;
            if (!string.IsNullOrEmpty(num.ReferencePipBlockId)
                && num.ReferencePipBlockId != num.ElementId
                && ctx?.AllElements != null)
            {
                foreach (var candidate in ctx.AllElements)
                {
                    if (candidate.ElementId == num.ReferencePipBlockId)
                    {
                        bound = candidate;
                        // If several elements share the id, the first one in list order is used.
                        break;
                    }
                }
            }

            bool useBoundBlockPips = bound != null;
            // A bound block makes the default symbol optional, since its own nested descriptor
            // becomes the symbol; the layout id is required either way.
            if (string.IsNullOrEmpty(num.PipLayoutId) ||
                (string.IsNullOrEmpty(num.DefaultPipSymbolId) && !useBoundBlockPips))
                return null;

            float boxW = num.Width.Value;
            float boxH = num.Height.Value;
            float symScale = num.PipSymbolScale;
            // With a bound block the symbol scale becomes the larger of its two dimensions, e.g. 6
            // × 4 gives 6; a block with a zero or negative side keeps the number's PipSymbolScale.
            if (useBoundBlockPips && bound.Width.Value > 0f && bound.Height.Value > 0f)
                symScale = System.Math.Max(bound.Width.Value, bound.Height.Value);

            // Layout policy only – placeholder id when pips come from the bound block.
            var layoutSource = useBoundBlockPips
                ? new NumberElementData
                {
                    PipLayoutId = num.PipLayoutId,
                    PipSymbolScale = symScale,
                    DefaultPipSymbolId = "placeholder",
                    NumberContent = content,
                    PipMaxSymbolsPerLine = num.PipMaxSymbolsPerLine,
                    PipPadding = num.PipPadding,
                    PipHorizontalAlign = num.PipHorizontalAlign,
                    PipVerticalAlign = num.PipVerticalAlign
                }
                : num;

            // The layout is computed for the number's own box. With a bound block the copied
            // settings carry a non-empty symbol id and the enlarged scale, so a number with no
            // DefaultPipSymbolId still passes a symbol id to the layout; fields not listed in the
            // copy are not carried over.
            if (!PipBlockUtilities.ResolvePipLayout(
                    num.PipLayoutId,
                    content,
                    layoutSource,
                    boxW,
                    boxH,
                    out var placements,
                    out var slotW,
                    out var slotH))
                return null;

            bool additive = NumberPipLayouts.UsesAdditiveLayout(num.PipLayoutId);
            // Expansion uses the slot size the layout returned, before the bound-block override
            // below replaces it.
            placements = PipBlockUtilities.ExpandPipPlacements(placements, slotW, slotH, additive);
            // For a bound block the slot size becomes the block's size as a fraction of the number
            // box: a 5 mm wide block in a 20 mm box gives slotW 0.25. The positive-size checks
            // avoid division by zero; if any fails, the layout's slot size stays.
            if (useBoundBlockPips && boxW > 0f && boxH > 0f
                && bound.Width.Value > 0f && bound.Height.Value > 0f)
            {
                slotW = bound.Width.Value / boxW;
                slotH = bound.Height.Value / boxH;
            }

            // Each placement keeps its normalised position and rotation; pip size reaches the
            // compositor only through slotW and slotH.
            var placementArr = new JArray();
            foreach (var p in placements)
                placementArr.Add(new JObject
                {
                    ["x"] = p.XNormalized,
                    ["y"] = p.YNormalized,
                    ["rotationDegrees"] = p.RotationDegrees
                });

            var d = new JObject
            {
                ["type"] = "pips",
                ["placements"] = placementArr,
                ["slotW"] = slotW,
                ["slotH"] = slotH
            };

            if (useBoundBlockPips)
            {
                // The bound block is rendered as a full nested descriptor at font scale 1 with no
                // pip context, so a number inside it cannot bind again and nesting stops at one
                // level. ctx is non-null whenever a block was bound, so the check only matters for
                // the delegate; a missing NestedContentOverride leaves the block's own content.
                d["refDescriptor"] = BuildObject(
                    bound, pxPerMm, 1f, gradientResolver, resolve,
                    ctx != null ? ctx.NestedContentOverride?.Invoke(bound) : null,
                    pipContext: null, minFontPx: minFontPx);
            }
            else
            {
                // A context symbol override wins over the number's default symbol; an empty
                // override counts as none.
                string sym = !string.IsNullOrEmpty(ctx?.SymbolOverride)
                    ? ctx.SymbolOverride
                    : num.DefaultPipSymbolId;
                d["textureGuid"] = sym;
                if (num.UseCustomSvgFillColor)
                    d["svgFill"] = Color(resolve(num.SvgFillColor));
                if (num.UseCustomSvgStroke)
                    d["svgStroke"] = new JObject
                    {
                        ["color"] = Color(resolve(num.SvgStrokeColor)),
                        ["width"] = num.SvgStrokeWidth
                    };
            }

            return d;
        }

        /// <summary>
        /// Returns the unserialised JObject, which TryBuildPips also nests inside a pip descriptor.
        /// Fill, stroke, extraStrokes, contentBox and contentTransform are added only when the
        /// element uses them, so a consumer must treat a missing key as absent. contentOverride
        /// replaces the content source in each typed content branch and is ignored by the default
        /// branch.
        /// </summary>
        public static JObject BuildObject(CardElementData element, float pxPerMm,
            float fontScaleMultiplier = 1f,
            Func<string, ColorEntry> gradientResolver = null,
            Func<BlockColor, DORROVANColor> colorResolver = null,
            string contentOverride = null,
            PipBuildContext pipContext = null,
            float minFontPx = 6f)
        {
            // Every solid colour written below goes through this lookup; gradient stops do not.
            DORROVANColor resolve(BlockColor bc) => colorResolver != null ? colorResolver(bc) : bc.Color;
            // Shape type is written as the enum's integer value, as are stroke type and position
            // further down, so the compositor must use the same numbering.
            var d = new JObject
            {
                ["widthMm"] = element.Width.Value,
                ["heightMm"] = element.Height.Value,
                ["pxPerMm"] = pxPerMm,
                ["fontScaleMultiplier"] = fontScaleMultiplier,
                ["shape"] = new JObject
                {
                    ["type"] = (int)element.BlockShape,
                    ["regular"] = element.ShapeRegular,
                    ["cornerRadiusMm"] = element.CornerRadiusMm
                }
            };

            // A null path leaves the shape described only by its type, regular flag and corner
            // radius.
            string silhouettePathD = BlockShapeGeometry.SilhouettePathD100(element);
            if (silhouettePathD != null)    // custom polyline/curve outline (many-sided / BlockShape.Custom)
                d["shape"]["pathD"] = silhouettePathD;

            // Text, number and label elements get no shape mask; every other type, including those
            // handled by the default branch, gets patternMask "shape".
            if (!(element is TextElementData || element is NumberElementData || element is LabelElementData))
                d["patternMask"] = "shape";

            // Open curve/polyline silhouettes resolve through the open-path stroke (not the mesh).
            if (BlockShapeGeometry.IsOpenCustomSilhouette(element))
                d["shape"]["openPath"] = true;

            // Open silhouettes get no fill at all, and a no-colour fill suppresses the custom
            // colour even when one is set.
            if (element.HasCustomFillColor && !element.IsNoColorFill
                && !BlockShapeGeometry.IsOpenCustomSilhouette(element))
            {
                // A gradient is used only when it resolves and has at least one stop; otherwise
                // the fill falls back to the plain colour of the same entry.
                if (element.CustomFillColor.TryGetGradient(gradientResolver, out var grad0) && grad0?.Stops != null
                    && grad0.Stops.Count > 0)
                    d["fill"] = GradientFill(grad0);
                else
                    d["fill"] = Color(resolve(element.CustomFillColor));
            }

            var stroke = element.CustomStroke;
            // The main stroke needs both the flag and a positive width; a zero-width stroke writes
            // nothing.
            if (element.HasCustomStroke && stroke.width > 0f)
                d["stroke"] = new JObject
                {
                    ["color"] = Color(resolve(stroke.color)),
                    ["widthMm"] = stroke.width,
                    ["type"] = (int)stroke.type,
                    ["position"] = (int)stroke.position,
                    ["dashLengthMm"] = stroke.dashLengthMm,
                    ["dashCyclePercent"] = stroke.dashCyclePercent
                };

            // Extra strokes are written whenever the element has any. Zero-width entries are
            // dropped, and the key is left out if none remain.
            if (element.ExtraStrokes != null && element.ExtraStrokes.Count > 0)
            {
                var extras = new JArray();
                foreach (var es in element.ExtraStrokes)
                {
                    if (es.width <= 0f)
                        continue;
                    extras.Add(new JObject
                    {
                        ["color"] = Color(resolve(es.color)),
                        ["widthMm"] = es.width,
                        ["insetMm"] = es.insetMm,
                        ["type"] = (int)es.type
                    });
                }
                if (extras.Count > 0)
                    d["extraStrokes"] = extras;
            }

            // Content is chosen by runtime type, and the first matching case wins.
            switch (element)
            {
                case LabelElementData t:
                    // Labels take text content but never custom content positioning:
                    // ApplyContentLayout gets a zero box and no content flips, so only the
                    // element's own mirror flags can add a transform.
                    d["content"] = TextContent(contentOverride ?? t.TextContent, t.FontName, t.FontSize, t.LineHeight,
                        resolve(t.FontColor), t.Alignment, t.IsBold, t.IsItalic, t.IsUnderline, t.IsStrikethrough, minFontPx);
                    ApplyContentLayout(d, element, false, 0f, 0f, 0f, 0f, 0f, false, false);
                    break;
                case TextElementData t:
                    d["content"] = TextContent(contentOverride ?? t.TextContent, t.FontName, t.FontSize, t.LineHeight,
                        resolve(t.FontColor), t.Alignment, t.IsBold, t.IsItalic, t.IsUnderline, t.IsStrikethrough, minFontPx);
                    ApplyContentLayout(d, element,
                        t.UseCustomContentPositioning,
                        t.ContentLeftMm,
                        t.ContentTopMm,
                        t.ContentWidthMm,
                        t.ContentHeightMm,
                        t.ContentRotationDegrees,
                        t.ContentFlippedHorizontal,
                        t.ContentFlippedVertical);
                    break;
                case NumberElementData n:
                    {
                        // Formatting runs on the override when one is given, so both the pip
                        // layout and the text fallback see the resolved value in the PipType
                        // format.
                        string numText = NumberPipFormatter.Format(contentOverride ?? n.NumberContent, n.PipType);
                        JObject pipContent = TryBuildPips(n, numText, pxPerMm, gradientResolver, resolve, pipContext, minFontPx);
                        // Pip content takes precedence; the number's font settings are used only
                        // when TryBuildPips returns null. Both branches use the default layout, so
                        // numbers never get a custom content box.
                        if (pipContent != null)
                        {
                            d["content"] = pipContent;
                            ApplyContentLayout(d, element, false, 0f, 0f, 0f, 0f, 0f, false, false);
                        }
                        else
                        {
                            d["content"] = TextContent(numText, n.FontName, n.FontSize, n.LineHeight,
                                resolve(n.NumberColor), n.Alignment, n.IsBold, n.IsItalic, n.IsUnderline, n.IsStrikethrough, minFontPx);
                            ApplyContentLayout(d, element, false, 0f, 0f, 0f, 0f, 0f, false, false);
                        }
                        break;
                    }
                case ImageElementData i:
                    // The override replaces only the texture reference; the scale mode still comes
                    // from the element.
                    d["content"] = new JObject
                    {
                        ["type"] = "image",
                        ["textureGuid"] = contentOverride ?? i.TextureGuid,
                        ["scaleMode"] = i.ContentScaleMode
                    };
                    ApplyContentLayout(d, element,
                        i.UseCustomContentPositioning,
                        i.ContentLeftMm,
                        i.ContentTopMm,
                        i.ContentWidthMm,
                        i.ContentHeightMm,
                        i.ContentRotationDegrees,
                        i.ContentFlippedHorizontal,
                        i.ContentFlippedVertical);
                    break;
                case SymbolElementData s:
                    // Symbol content follows the element's scale mode, like an image.
                    // Per-element SVG colour overrides are optional.
                    JObject sym = new JObject
                    {
                        ["type"] = "image",
                        ["textureGuid"] = contentOverride ?? s.TextureGuid,
                        ["scaleMode"] = s.ContentScaleMode
                    };
                    // SVG fill and stroke overrides are written only when their flags are set, so
                    // the image's own colours stay otherwise.
                    if (s.UseCustomSvgFillColor)
                        sym["svgFill"] = Color(resolve(s.SvgFillColor));
                    if (s.UseCustomSvgStroke)
                        sym["svgStroke"] = new JObject
                        {
                            ["color"] = Color(resolve(s.SvgStrokeColor)),
                            ["width"] = s.SvgStrokeWidth
                        };
                    d["content"] = sym;
                    ApplyContentLayout(d, element,
                        s.UseCustomContentPositioning,
                        s.ContentLeftMm,
                        s.ContentTopMm,
                        s.ContentWidthMm,
                        s.ContentHeightMm,
                        s.ContentRotationDegrees,
                        s.ContentFlippedHorizontal,
                        s.ContentFlippedVertical);
                    break;
                default:
                    // Elements with no content still pass through here so their mirror flags can
                    // produce a contentTransform.
                    ApplyContentLayout(d, element, false, 0f, 0f, 0f, 0f, 0f, false, false);
                    break;
            }

            return d;
        }

        /// <summary>
        /// Optional per-element content box and content flip/rotation. The element's own
        /// mirror flags are combined with the content flips.
        /// </summary>
        private static void ApplyContentLayout(JObject d, CardElementData element,
            bool useCustomBox, float leftMm, float topMm, float widthMm, float heightMm,
            float rotationDegrees, bool contentFlipH, bool contentFlipV)
        {
            // The box is written as given, in millimetres, only when custom positioning is on;
            // otherwise the compositor receives no box.
            if (useCustomBox)
                d["contentBox"] = new JObject
                {
                    ["leftMm"] = leftMm,
                    ["topMm"] = topMm,
                    ["widthMm"] = widthMm,
                    ["heightMm"] = heightMm
                };

            // Flips combine by XOR, so a content flip and an element mirror on the same axis
            // cancel: contentFlipH true with MirrorHorizontal true gives flipH false.
            bool flipH = contentFlipH ^ element.MirrorHorizontal;
            bool flipV = contentFlipV ^ element.MirrorVertical;
            // The transform is written only for a flip or a rotation whose magnitude exceeds 0.001
            // degrees; smaller rotations count as none.
            if (flipH || flipV || Math.Abs(rotationDegrees) > 0.001f)
                d["contentTransform"] = new JObject
                {
                    ["flipH"] = flipH,
                    ["flipV"] = flipV,
                    ["rotationDegrees"] = rotationDegrees
                };
        }

        private static JObject TextContent(string text, string fontName, float fontSizeMm, float lineHeightMm,
            DORROVANColor color, TextAlignment alignment, bool bold, bool italic, bool underline,
            bool strikethrough, float minFontPx = 6f)
        {
            // The alignment integer encodes a 3 × 3 grid: remainder by 3 picks the column and
            // quotient the row. Value 5 gives 5 % 3 = 2, right, and 5 / 3 = 1, center; any
            // remainder or quotient the switches do not match falls back to left or start.
            string hAlign = ((int)alignment % 3) switch { 1 => "center", 2 => "right", _ => "left" };
            string vAlign = ((int)alignment / 3) switch { 1 => "center", 2 => "end", _ => "start" };
            JObject d = new JObject
            {
                ["type"] = "text",
                ["text"] = text,
                ["fontName"] = RetiredFonts.ReplaceIfRetired(fontName),
                ["fontSizeMm"] = fontSizeMm,
                ["lineHeightMm"] = lineHeightMm,
                ["color"] = Color(color),
                ["bold"] = bold,
                ["italic"] = italic,
                ["underline"] = underline,
                ["strikethrough"] = strikethrough,
                ["hAlign"] = hAlign,
                ["vAlign"] = vAlign
            };
            // minFontPx is omitted when it equals the 6 px editor default within 0.0001, so
            // absence means the default; CardSurfaceMinFontPx (1) is always written.
            if (Math.Abs(minFontPx - BlockTileDescriptorBuilder.EditorMinFontPx) > 0.0001f)
                d["minFontPx"] = minFontPx;
            return d;
        }

        /// <summary>
        /// Default minimum font size in pixels; a different value is written into the text descriptor.
        /// Full card surface content uses the small floor so long expression values shrink on cards.
        /// </summary>
        public const float EditorMinFontPx = 6f;
        public const float CardSurfaceMinFontPx = 1f;

        /// <summary>
        /// Colour components are written exactly as stored in DORROVANColor, with no range
        /// conversion.
        /// </summary>
        private static JObject Color(DORROVANColor c) => new JObject { ["r"] = c.r, ["g"] = c.g, ["b"] = c.b, ["a"] = c.a };

        private static JObject GradientFill(GradientData grad)
        {
            var stops = new JArray();
            // Stops come from ResolveRenderStops, each written with its colour and position.
            foreach (var st in grad.ResolveRenderStops())
                stops.Add(new JObject
                {
                    ["r"] = st.Color.r,
                    ["g"] = st.Color.g,
                    ["b"] = st.Color.b,
                    ["a"] = st.Color.a,
                    ["pos"] = st.Position
                });
            // All three radial styles (the circle and the two ovals) map to "radial"; every other
            // style is treated as linear.
            bool radial = grad.Style == GradientFillStyle.Circle
                || grad.Style == GradientFillStyle.OvalHorizontal
                || grad.Style == GradientFillStyle.OvalVertical;
            // angleDegrees is written for radial gradients too.
            return new JObject
            {
                ["gradient"] = new JObject
                {
                    ["style"] = radial ? "radial" : "linear",
                    ["angleDegrees"] = grad.CssAngleDegrees,
                    ["stops"] = stops
                }
            };
        }

        /// <summary>
        /// Context passed through TryBuildPips for pip refinement.
        /// </summary>
        public class PipBuildContext
        {
            /// <summary>
            /// Non-null for placeholder/free slots: use this image token for the pip symbol.
            /// </summary>
            public string SymbolOverride;

            /// <summary>
            /// All elements on the same card view, used to resolve <see cref="NumberElementData.ReferencePipBlockId"/>.
            /// </summary>
            public IReadOnlyList<CardElementData> AllElements;

            /// <summary>
            /// When building pips for a bound child block, supply its resolved authored target
            /// (text or number) via this delegate.
            /// </summary>
            public Func<CardElementData, string> NestedContentOverride;
        }
    }
}
