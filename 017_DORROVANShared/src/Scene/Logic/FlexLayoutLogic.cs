using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Scene.Logic;

/// <summary>A width/height pair in millimetres — the natural size of an unresolved content box.</summary>
public readonly struct SizeMm
{
    public readonly float W;
    public readonly float H;

    public SizeMm(float w, float h)
    {
        W = w;
        H = h;
    }
}

/// <summary>
/// Pure flex packer for a box's group/content children. Measurement reports a content box's FULL natural size; Arrange places children along the main axis with gap/justify, cross-aligned with align. No engine references — testable headless. A child's measured W/H is in its own local plane (W/H are swapped for the column axis inside the algorithm).
/// </summary>
public static class FlexLayoutLogic
{
    /// <summary>Bottom-up: returns the natural W/H of a group with the given children. Measurement gives content boxes their FULL natural size.</summary>
    public static SizeMm MeasureContent(IReadOnlyList<SizeMm> children, FlexDirection dir, float gapMm, float paddingMm)
    {
        // Padding applies on both sides, so an empty group still measures 2×padding square.
        float pad2 = paddingMm * 2f;
        if (children == null || children.Count == 0 || dir == FlexDirection.None)
        {
            return new SizeMm(pad2, pad2);
        }

        bool row = dir == FlexDirection.Row;
        float mainTotal = 0f, crossMax = 0f;
        foreach (SizeMm c in children)
        {
            float main = row ? c.W : c.H;
            float cross = row ? c.H : c.W;
            mainTotal += main;
            if (cross > crossMax) crossMax = cross;
        }

        // Gaps only sit between children, so n children add n-1 gaps; e.g. widths 10 and 20 with
        // gap 2 and padding 1 give 10 + 20 + 2 + 2 = 34.
        mainTotal += gapMm * (children.Count - 1);
        mainTotal += pad2;
        crossMax += pad2;
        return row ? new SizeMm(mainTotal, crossMax) : new SizeMm(crossMax, mainTotal);
    }

    /// <summary>Top-down: given the group as allocated, arrange children along the axis with gap, apply justify distribution and per-item align. Returns each child's local rect within the group.</summary>
    public static FlexRect[] Arrange(float groupX, float groupY, float groupW, float groupH, IReadOnlyList<SizeMm> children, FlexDirection dir, float gapMm, FlexJustify justify, FlexAlign align, float paddingMm)
    {
        if (children == null || children.Count == 0 || dir == FlexDirection.None)
        {
            // With no direction, each child gets a default (all-zero) rect; a null list gives an
            // empty array.
            return new FlexRect[children != null ? children.Count : 0];
        }

        int n = children.Count;
        FlexRect[] rects = new FlexRect[n];
        bool row = dir == FlexDirection.Row;

        float availX = groupX + paddingMm;
        float availY = groupY + paddingMm;
        float availMain = (row ? groupW : groupH) - 2f * paddingMm;
        float availCross = (row ? groupH : groupW) - 2f * paddingMm;

        float mainSum = 0f;
        for (int i = 0; i < n; i++)
        {
            mainSum += row ? children[i].W : children[i].H;
        }

        // Leftover is the space the children and the n-1 gaps between them leave; it can be
        // negative when they overflow, and Center and End then start before the padding edge.
        float leftover = availMain - mainSum - gapMm * (n - 1);
        float cursorStart;
        float spacing;
        switch (justify)
        {
            case FlexJustify.Center:
                cursorStart = leftover * 0.5f;
                spacing = gapMm;
                break;
            case FlexJustify.End:
                cursorStart = leftover;
                spacing = gapMm;
                break;
            case FlexJustify.SpaceBetween:
                cursorStart = 0f;
                // SpaceBetween replaces gapMm with an even share of the free space; e.g. 100 mm
                // available and 3 children totalling 70 give spacing 15. A single child stays at
                // the start.
                spacing = n > 1 ? (availMain - mainSum) / (n - 1) : 0f;
                break;
            default:
                cursorStart = 0f;
                spacing = gapMm;
                break;
        }

        float cursor = cursorStart;
        for (int i = 0; i < n; i++)
        {
            float main = row ? children[i].W : children[i].H;
            float cross = row ? children[i].H : children[i].W;

            float crossOffset;
            switch (align)
            {
                case FlexAlign.Center:
                    crossOffset = (availCross - cross) * 0.5f;
                    break;
                case FlexAlign.End:
                    crossOffset = availCross - cross;
                    break;
                // Stretch overrides the child's cross size with the full inner cross size.
                case FlexAlign.Stretch:
                    crossOffset = 0f;
                    cross = availCross;
                    break;
                default:
                    crossOffset = 0f;
                    break;
            }

            if (row)
            {
                rects[i] = new FlexRect { X = availX + cursor, Y = availY + crossOffset, W = main, H = cross };
            }
            else
            {
                rects[i] = new FlexRect { X = availX + crossOffset, Y = availY + cursor, W = cross, H = main };
            }

            // A column reuses the same main/cross maths; only the X/Y and W/H assignment is
            // swapped.
            cursor += main + spacing;
        }

        return rects;
    }
}
