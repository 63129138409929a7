/*
 * Describes where a card is cut away and draws that as an SVG mask. BuildObject collects the
 * card's outline path and the visible, millimetre-sized cutout elements from its layouts, and
 * BuildMaskSvgDataUri renders that descriptor as a white outline with black holes in a millimetre
 * viewBox, returned as a percent-escaped data URI. Holes from the side of a two-sided card that is
 * not being viewed are marked mirrored, and ElementHoleTransform reflects them across the card
 * width when drawing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Geometry;

namespace DORROVAN.Shared.SFX
{
    /// <summary>
    /// Builds the card cutout mask descriptor (outline path plus element holes) and an
    /// SVG data-URI mask rendered from it.
    /// </summary>
    public static class CardCutoutMaskBuilder
    {
        /// <summary>
        /// Returns null when there is no size data, or when there is neither an outline nor any
        /// hole. Definitions that are not cards always get the outline for side 1.
        /// </summary>
        public static JObject BuildObject(BlockDefinition def, int viewSideIndex)
        {
            if (def?.SizeData == null)
                return null;
            var sd = def.SizeData;
            string outlinePathD = sd.OutlineShape != null
                ? CutoutPathGeometry.OutlinePathD(sd.OutlineShape, sd.Width,
                    def is CardDefinition ? viewSideIndex : 1)
                : null;
            var elementHoles = new JArray();
            var holePathsMm = new JArray();
            // Indices below 1 count as side 1 when choosing which side's holes are mirrored;
            // viewing side 2 mirrors side 1 holes and leaves side 2 and shared holes unmirrored.
            if (viewSideIndex < 1)
                viewSideIndex = 1;
            if (def is IMultipleLayoutsBlockDefinition md)
            {
                for (int side = 1; side <= 2; side++)
                {
                    CardLayoutData layout;
                    // A layout that throws is treated as missing and adds no holes.
                    try { layout = md.GetLayoutData(side); } catch { layout = null; }
                    AppendElementHoles(elementHoles, layout, side != viewSideIndex);
                }
                AppendElementHoles(elementHoles, md.SharedLayoutData, false);
            }
            else
            {
                AppendElementHoles(elementHoles, def.LayoutData, false);
            }

            if (outlinePathD == null && elementHoles.Count == 0)
                return null;
            var descriptor = new JObject
            {
                ["holePathsMm"] = holePathsMm,
                ["elementHoles"] = elementHoles
            };
            if (outlinePathD != null)
                descriptor["outlinePathD"] = outlinePathD;
            return descriptor;
        }

        public static string BuildMaskSvgDataUri(BlockDefinition def, int viewSideIndex,
            float cardWidthMm, float cardHeightMm, bool alphaMask = false)
        {
            var descriptor = BuildObject(def, viewSideIndex);
            // A zero or negative card size yields null rather than an SVG with an empty viewBox.
            if (descriptor == null || def?.SizeData == null || cardWidthMm <= 0f || cardHeightMm <= 0f)
                return null;
            var svg = new System.Text.StringBuilder(512);
            // The viewBox and size are both in millimetres and aspect ratio is not preserved, so
            // one user unit is one millimetre and the image stretches to whatever box displays it.
            svg.Append("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 ")
                .Append(CutoutPathGeometry.Inv(cardWidthMm)).Append(' ').Append(CutoutPathGeometry.Inv(cardHeightMm))
                .Append("' width='").Append(CutoutPathGeometry.Inv(cardWidthMm)).Append("' height='").Append(CutoutPathGeometry.Inv(cardHeightMm))
                .Append("' preserveAspectRatio='none'>");
            // In alpha mode the shapes go into a luminance mask applied to a full white rectangle,
            // so the cut appears in the image's transparency rather than as black and white
            // pixels.
            if (alphaMask)
                svg.Append("<defs><mask id='cut' maskUnits='userSpaceOnUse' x='0' y='0' width='")
                    .Append(CutoutPathGeometry.Inv(cardWidthMm)).Append("' height='").Append(CutoutPathGeometry.Inv(cardHeightMm))
                    .Append("' style='mask-type:luminance'>");
            // Without an outline in the descriptor a rounded rectangle from the size data is used,
            // so the card area is always painted white before any hole.
            string outlinePathD = (string)descriptor["outlinePathD"]
                ?? CutoutPathGeometry.RoundedRectPathD(def.SizeData, viewSideIndex);
            svg.Append("<path d='").Append(outlinePathD).Append("' fill='#fff'/>");
            foreach (JToken holePath in (JArray)descriptor["holePathsMm"])
                svg.Append("<path d='").Append((string)holePath).Append("' fill='#000'/>");
            // Holes are drawn after the outline so their black fill covers it.
            foreach (JToken hole in (JArray)descriptor["elementHoles"])
                svg.Append("<path d='").Append((string)hole["pathD"])
                    .Append("' transform='").Append(ElementHoleTransform(hole, cardWidthMm))
                    .Append("' fill='#000'/>");
            if (alphaMask)
                svg.Append("</mask></defs><rect width='100%' height='100%' fill='white' mask='url(#cut)'/>");
            svg.Append("</svg>");
            // The whole markup is percent-escaped before it is appended to the utf8 data-URI
            // header.
            return "data:image/svg+xml;utf8," + Uri.EscapeDataString(svg.ToString());
        }

        /// <summary>
        /// Builds an SVG transform list, which SVG applies rightmost first. The hole path, drawn in
        /// a 100 × 100 unit space, is scaled to w × h mm and moved to (x, y), then rotated about
        /// its centre, then, if mirrored, reflected so x becomes cardWidth − x. On a 63 mm card a
        /// 20 mm hole at x 10 spans 10–30, or 33–53 mirrored.
        /// </summary>
        private static string ElementHoleTransform(JToken h, float cardWidthMm)
        {
            // Missing fields default to zero or false.
            float x = (float?)h["xMm"] ?? 0f, y = (float?)h["yMm"] ?? 0f;
            float w = (float?)h["wMm"] ?? 0f, ht = (float?)h["hMm"] ?? 0f;
            float rotation = (float?)h["rotationDegrees"] ?? 0f;
            bool mirrored = (bool?)h["mirrored"] ?? false;
            var t = new System.Text.StringBuilder();
            if (mirrored)
                t.Append("translate(").Append(CutoutPathGeometry.Inv(cardWidthMm)).Append(" 0) scale(-1 1) ");
            // Rotations within 0.01 degrees of zero are left out.
            if (Math.Abs(rotation) > 0.01f)
                t.Append("rotate(").Append(CutoutPathGeometry.Inv(rotation)).Append(' ')
                    .Append(CutoutPathGeometry.Inv(x + w / 2f)).Append(' ').Append(CutoutPathGeometry.Inv(y + ht / 2f)).Append(") ");
            t.Append("translate(").Append(CutoutPathGeometry.Inv(x)).Append(' ').Append(CutoutPathGeometry.Inv(y))
                .Append(") scale(").Append(CutoutPathGeometry.Inv(w / 100f)).Append(' ').Append(CutoutPathGeometry.Inv(ht / 100f)).Append(')');
            return t.ToString();
        }

        /// <summary>
        /// Adds one hole for each visible cutout element whose path can be built; a null layout or
        /// element list adds nothing.
        /// </summary>
        private static void AppendElementHoles(JArray target, CardLayoutData layout, bool mirrored)
        {
            if (layout?.Elements == null)
                return;
            foreach (var e in layout.Elements)
            {
                if (!(e is CutoutElementData co) || !co.IsVisible)
                    continue;
                // Only holes sized and placed entirely in millimetres are used (the mask is drawn in
                // card millimetres); any other unit skips the hole.
                if (co.PositionX.Unit != LengthUnit.Millimeters
                    || co.PositionY.Unit != LengthUnit.Millimeters
                    || co.Width.Unit != LengthUnit.Millimeters
                    || co.Height.Unit != LengthUnit.Millimeters)
                    continue;
                // A null path skips the element.
                string pathD = BlockShapeGeometry.ElementPathD100(co);
                if (pathD == null)
                    continue;
                target.Add(new JObject
                {
                    ["pathD"] = pathD,
                    ["xMm"] = co.PositionX.Value,
                    ["yMm"] = co.PositionY.Value,
                    ["wMm"] = co.Width.Value,
                    ["hMm"] = co.Height.Value,
                    ["rotationDegrees"] = co.RotationDegrees,
                    ["mirrored"] = mirrored
                });
            }
        }
    }
}
