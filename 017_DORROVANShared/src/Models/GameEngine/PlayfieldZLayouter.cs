using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Assigns Z depths to the elements on the central playfield plane.
/// Layers are stacked below the plane by 1mm per step so that overlapping
/// elements never share a depth.
///
/// Without a manual separation a layer steps one level down when it starts a
/// new stencil group or overlaps a layer already placed on the current level.
/// With <c>ZSeparationAboveMm</c> / <c>ZSeparationBelowMm</c> set on the
/// element, the layer is placed by those distances instead.
///
/// The draw order is built by walking the editor's group tree recursively from
/// the root; every nested group forms a stencil group of its own.
/// </summary>
public static class PlayfieldZLayouter
{
    /// <summary>
    /// Simple oriented rectangle in XY (mm, card space). <see cref="Hw"/> and
    /// <see cref="Hh"/> are the half extents of the element as rendered.
    /// </summary>
    public readonly struct LayerRect
    {
        public readonly string ElementId;
        public readonly float Cx, Cy;
        public readonly float Hw, Hh;
        public readonly float RotationDegrees;
        public readonly float? ZSepAboveMm;
        public readonly float? ZSepBelowMm;
        public readonly bool StartsNewStencil;
        public readonly bool EndsStencil;
        public readonly bool IsVisible;

        public LayerRect(
            string elementId, float cx, float cy, float hw, float hh,
            float rotationDegrees,
            float? zSepAboveMm, float? zSepBelowMm,
            bool startsNewStencil, bool endsStencil,
            bool isVisible)
        {
            ElementId = elementId;
            Cx = cx;
            Cy = cy;
            Hw = hw;
            Hh = hh;
            RotationDegrees = rotationDegrees;
            ZSepAboveMm = zSepAboveMm;
            ZSepBelowMm = zSepBelowMm;
            StartsNewStencil = startsNewStencil;
            EndsStencil = endsStencil;
            IsVisible = isVisible;
        }
    }

    // Depth of one automatic layer step.
    public const float AutoLayerStepMm = 1.0f;

    // ----------------------------------------------------------------- public

    /// <summary>
    /// Walks <paramref name="layersBottomToTop"/> in order and returns the Z
    /// (mm, world) assigned to each element. Hidden layers take the current Z
    /// without taking part in the overlap cascade.
    /// </summary>
    public static Dictionary<string, float> AssignZ(IReadOnlyList<LayerRect> layersBottomToTop)
    {
        var byElement = new Dictionary<string, float>();
        if (layersBottomToTop == null || layersBottomToTop.Count == 0)
            return byElement;

        // The first layer lands one step below this start, so with no manual separation the lowest
        // visible layer sits at -2 mm and every later layer at or below it.
        float currentZ = -1f;
        var   cellStack = new List<Obb>(16);

        for (int i = 0; i < layersBottomToTop.Count; i++)
        {
            var r = layersBottomToTop[i];
            // A hidden layer is not added to cellStack and moves no level, so it can never push a
            // later layer down.
            if (!r.IsVisible)
            {
                byElement[r.ElementId] = currentZ;
                continue;
            }

            // Manual separation: step down by the "below" distance, place the layer
            // there, then step down by the "above" distance for the next layer.
            // A missing value counts as one step.
            //
            // Automatic: step one level down when a new stencil group starts or the
            // layer overlaps one already placed on the current level; otherwise the
            // layer shares the current level.
            if (r.ZSepAboveMm.HasValue || r.ZSepBelowMm.HasValue)
            {
                // A missing value counts as 1 mm, the same as one automatic step. For example,
                // Below = 3 with no Above, starting at Z -2, places the layer at -5 and leaves the
                // next layer starting from -6.
                float stepBelow = r.ZSepBelowMm ?? 1f;
                float stepAbove = r.ZSepAboveMm ?? 1f;
                currentZ -= stepBelow;
                // The stack is emptied both before and after placement, so a manually separated
                // layer never shares a level with its neighbours and never forces the next one
                // down by overlap.
                cellStack.Clear();
                cellStack.Add(Obb.From(r));
                byElement[r.ElementId] = currentZ;
                currentZ -= stepAbove;
                cellStack.Clear();
            }
            else
            {
                var self = Obb.From(r);
                // A new stencil group always steps down, even with no overlap, so two groups never
                // share a level.
                if (r.StartsNewStencil)
                {
                    currentZ -= AutoLayerStepMm;
                    cellStack.Clear();
                }
                else if (IntersectsAny(self, cellStack))
                {
                    currentZ -= AutoLayerStepMm;
                    cellStack.Clear();
                }

                // Added after any step, so a layer only ever tests against the layers that share
                // its own level.
                cellStack.Add(self);
                byElement[r.ElementId] = currentZ;

                // Stepping down here means the next layer starts a fresh level, even when it is
                // outside any group.
                if (r.EndsStencil)
                {
                    currentZ -= AutoLayerStepMm;
                    cellStack.Clear();
                }
            }
        }

        return byElement;
    }

    /// <summary>
    /// Computes Z for every playfield element. Two-step:
    /// (1) Recursively walk the editor's group tree, collecting element IDs in
    ///     draw order together with their stencil-group boundaries.
    /// (2) Build one <see cref="LayerRect"/> per element (centred by its anchor,
    ///     rotated with the seat where requested) and run <see cref="AssignZ"/>
    ///     over the list.
    /// </summary>
    public static Dictionary<string, float> ComputeForPlayfield(
        CardEditorData editorData,
        IReadOnlyList<CardElementData> elements,
        float canvasWidthMm,
        float canvasHeightMm,
        float seatRotationDegrees = 0f)
    {
        var byElement = new Dictionary<string, float>();
        // With no editor data or no elements the result is empty, so callers must cope with
        // missing keys.
        if (editorData == null || elements == null || elements.Count == 0)
            return byElement;

        var elementsById = new Dictionary<string, CardElementData>();
        for (int i = 0; i < elements.Count; i++)
        {
            var e = elements[i];
            // Null elements and empty IDs are skipped. If an ID repeats, the last element with it
            // wins.
            if (!string.IsNullOrEmpty(e?.ElementId))
                elementsById[e.ElementId] = e;
        }

        // 1) Flatten the group tree into draw order; each nested group's range is
        //    marked as a stencil group of its own.
        var flat = new List<FlatEntry>();
        // An empty string stands for the root group.
        FlattenGroup(editorData, "", flat, elementsById);

        // 2) Build one LayerRect per known element, with StartsNewStencil /
        //    EndsStencil copied from its flat entry. Grids always form their own
        //    stencil group.
        var rects = new List<LayerRect>(flat.Count);
        for (int i = 0; i < flat.Count; i++)
        {
            var fe = flat[i];
            // Tree entries whose element is absent from the list are dropped here and get no Z.
            if (!elementsById.TryGetValue(fe.ElementId, out var el)) continue;

            // Grids, including grid-type landing pads, are forced into their own stencil group
            // below. The name reflects that, but rotation is still applied further down.
            bool skipRotation = el is GridElementData || (el is LandingPadElementData lpDesc && lpDesc.BehaviorType == LandingPadBehaviorType.Grid);

            float cx = el.PositionX.ToMillimeters(canvasWidthMm);
            float cy = el.PositionY.ToMillimeters(canvasHeightMm);
            // At this point hw and hh hold the full width and height. They are halved when the
            // LayerRect is built.
            float hw = el.Width .ToMillimeters(canvasWidthMm);
            float hh = el.Height.ToMillimeters(canvasHeightMm);

            // Resolve the element's reference point onto the centre. The Anchor tells
            // where the reference point lies in the bounding box: TopLeft means the
            // point sits at the top-left corner, BottomRight at the bottom-right, etc.
            // Middle anchors collapse to 0 offset on that axis, and Center is a no-op.
            float centreX = cx + AnchorOffsetX(el.Anchor) * hw;
            // Example: with a TopLeft anchor, position (10, 10) and size 20×8, the centre becomes
            // (20, 6).
            float centreY = cy + AnchorOffsetY(el.Anchor) * hh;

            if (el.RotatePositionWithSeat && seatRotationDegrees != 0f)
            {
                // This rotates the centre about the canvas origin (0, 0) in millimetres, not about
                // the canvas middle.
                double seatRad = seatRotationDegrees * Math.PI / 180.0;
                float seatCos = (float)Math.Cos(seatRad);
                float seatSin = (float)Math.Sin(seatRad);
                float rx = centreX * seatCos - centreY * seatSin;
                float ry = centreX * seatSin + centreY * seatCos;
                centreX = rx;
                centreY = ry;
            }

            float effectiveRotation = el.RotationDegrees
                + (el.RotateOrientationWithSeat ? seatRotationDegrees : 0f);

            // Resolve per-layer visibility: element IsVisible AND the layer's effective
            // group visibility (which itself cascades from ancestors). Hidden rects
            // don't influence the cascade in AssignZ.
            var layerData = editorData.Layers.FirstOrDefault(l => l.ElementId == el.ElementId);
            bool isVisibleInScene = el.IsVisible && (layerData?.IsVisible ?? true);
            // Group visibility is only consulted when the layer has a parent group, so root layers
            // depend on their own flags alone.
            if (layerData != null && !string.IsNullOrEmpty(layerData.ParentGroupId))
                isVisibleInScene = isVisibleInScene && editorData.GetEffectiveGroupVisibility(layerData.ParentGroupId);

            rects.Add(new LayerRect(
                el.ElementId, centreX, centreY, hw * 0.5f, hh * 0.5f,
                effectiveRotation,
                el.ZSeparationAboveMm, el.ZSeparationBelowMm,
                fe.StartsNew | skipRotation,
                fe.EndsStencil | skipRotation,
                isVisibleInScene));
        }

        return AssignZ(rects);
    }

    // ----------------------------------------------------------------- helpers

    /// <summary>
    /// Walks one group's child layers and nested groups in draw order, recording
    /// element IDs into <paramref name="flat"/>. Background layers come first.
    /// The flat range produced by each nested group is marked as its own
    /// stencil group (first entry starts it, last entry ends it).
    /// </summary>
    private static void FlattenGroup(
        CardEditorData ed,
        string groupId,
        List<FlatEntry> flat,
        Dictionary<string, CardElementData> elementsById)
    {
        // Group elements are excluded because they only act as containers. Background layers sort
        // ahead of all others, whatever their LayerOrder.
        var childLayers = ed.GetLayersInGroup(groupId)
            .Where(l => !string.IsNullOrEmpty(l.ElementId)
                     && elementsById.TryGetValue(l.ElementId, out var el)
                     && !(el is GroupElementData))
            .OrderBy(l => CardEditorData.IsBackgroundLayer(l) ? 0 : 1)
            .ThenBy(l => l.LayerOrder)
            .ToList();
        var childGroups = ed.GetChildGroups(groupId)
            .OrderBy(g => g.GroupOrder)
            .ToList();

        // Two-cursor merge of direct child layers and child groups by order.
        // On a tie the child group comes first.
        int layerIdx = 0, groupIdx = 0;
        while (layerIdx < childLayers.Count || groupIdx < childGroups.Count)
        {
            // Uses <=, so on equal order the group wins. GroupOrder and LayerOrder must be
            // compared on one shared scale.
            if (groupIdx < childGroups.Count
                && (layerIdx >= childLayers.Count
                 || childGroups[groupIdx].GroupOrder <= childLayers[layerIdx].LayerOrder))
            {
                // Child group comes before the next direct layer (or there
                // are no layers left) — recurse into it, then mark its
                // resulting [childStart, childEnd] flat range as a stencil group.
                int childStart = flat.Count;
                FlattenGroup(ed, childGroups[groupIdx].GroupId, flat, elementsById);
                int childEnd = flat.Count - 1;
                // An empty group adds no entries and sets no boundary. A one-entry group gets both
                // flags on the same entry.
                if (childStart <= childEnd)
                {
                    // FlatEntry is a struct, so it is copied out, changed, and written back.
                    // Setting the field through the list index would not compile.
                    var startEntry = flat[childStart];
                    // Nested groups mark their own first and last entries first. The outer group
                    // then marks its range, which can share those same entries.
                    startEntry.StartsNew = true;
                    flat[childStart] = startEntry;

                    var endEntry = flat[childEnd];
                    endEntry.EndsStencil = true;
                    flat[childEnd] = endEntry;
                }
                groupIdx++;
            }
            else
            {
                flat.Add(new FlatEntry { ElementId = childLayers[layerIdx].ElementId });
                layerIdx++;
            }
        }
    }

    /// <summary>
    /// One entry of the recursively-walked editor tree, in display order.
    /// <see cref="StartsNew"/> and <see cref="EndsStencil"/> behave exactly
    /// like <see cref="LayerRect.StartsNewStencil"/> and
    /// <see cref="LayerRect.EndsStencil"/>.
    /// </summary>
    private struct FlatEntry
    {
        public string ElementId;
        public bool   StartsNew;
        public bool   EndsStencil;
    }

    /// <summary>
    /// Signed offset along X to move the element's reference point to its centre,
    /// expressed as a fraction of Width. The reference point sits where the Anchor points:
    /// at a corner for Corner anchors, on a side-midpoint for Middle anchors, or at the
    /// centre for Center.
    /// </summary>
    private static float AnchorOffsetX(CardAnchorPoint anchor)
    {
        switch (anchor)
        {
            case CardAnchorPoint.TopLeft:
            case CardAnchorPoint.MiddleLeft:
            case CardAnchorPoint.BottomLeft:
                // The anchor is on the left edge, so the centre lies half a width to the right.
                return 0.5f;  // anchor on left edge — centre is right
            case CardAnchorPoint.TopRight:
            case CardAnchorPoint.MiddleRight:
            case CardAnchorPoint.BottomRight:
                return -0.5f; // anchor on right edge — centre is left
            default:
                return 0f;
        }
    }

    /// <summary>Vertical counterpart to <see cref="AnchorOffsetX"/>, expressed as a fraction of Height.</summary>
    private static float AnchorOffsetY(CardAnchorPoint anchor)
    {
        switch (anchor)
        {
            case CardAnchorPoint.TopLeft:
            case CardAnchorPoint.TopCenter:
            case CardAnchorPoint.TopRight:
                // Top anchors give a negative offset, so Y increases downward here, matching the
                // top/bottom naming.
                return -0.5f;
            case CardAnchorPoint.BottomLeft:
            case CardAnchorPoint.BottomCenter:
            case CardAnchorPoint.BottomRight:
                return 0.5f;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Oriented box holding the centre, the half extents, and the unit X and Y axes rotated by the
    /// layer's rotation.
    /// </summary>
    private readonly struct Obb
    {
        public readonly float Cx, Cy, Hw, Hh, AxisX_X, AxisX_Y, AxisY_X, AxisY_Y;
        private Obb(float cx, float cy, float hw, float hh, float axX, float axY, float ayX, float ayY)
        { Cx = cx; Cy = cy; Hw = hw; Hh = hh; AxisX_X = axX; AxisX_Y = axY; AxisY_X = ayX; AxisY_Y = ayY; }
        public static Obb From(LayerRect r)
        {
            double rad = r.RotationDegrees * Math.PI / 180.0;
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            return new Obb(r.Cx, r.Cy, r.Hw, r.Hh, c, s, -s, c);
        }
    }

    private static bool IntersectsAny(Obb a, List<Obb> others)
    {
        for (int i = 0; i < others.Count; i++)
            if (Overlap(a, others[i])) return true;
        return false;
    }

    /// <summary>
    /// Separating axis test. For two rectangles, the four edge normals are enough; any axis with a
    /// gap means no overlap.
    /// </summary>
    private static bool Overlap(Obb a, Obb b)
    {
        return ProjectionsOverlap(a, b, a.AxisX_X, a.AxisX_Y)
            && ProjectionsOverlap(a, b, a.AxisY_X, a.AxisY_Y)
            && ProjectionsOverlap(a, b, b.AxisX_X, b.AxisX_Y)
            && ProjectionsOverlap(a, b, b.AxisY_X, b.AxisY_Y);
    }

    private static bool ProjectionsOverlap(Obb a, Obb b, float axX, float axY)
    {
        float rA = a.Hw * Math.Abs(a.AxisX_X * axX + a.AxisX_Y * axY)
                 + a.Hh * Math.Abs(a.AxisY_X * axX + a.AxisY_Y * axY);
        float rB = b.Hw * Math.Abs(b.AxisX_X * axX + b.AxisX_Y * axY)
                 + b.Hh * Math.Abs(b.AxisY_X * axX + b.AxisY_Y * axY);

        float dx = b.Cx - a.Cx;
        float dy = b.Cy - a.Cy;
        // Uses <=, so boxes that only touch edges count as overlapping and force a step down.
        return Math.Abs(dx * axX + dy * axY) <= rA + rB;
    }
}
