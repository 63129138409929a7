/*
 * Finds and rewrites the asset-ref strings held by one card element. These are texture GUIDs
 * inside its colors and strokes, type-specific image or pip-symbol ids, and pattern paths on its
 * pattern-overlay and contour effects. Enumerate and Rewrite both run the single Visit walker.
 * Enumerate passes a callback that records each ref and returns null, so nothing is written, while
 * Rewrite passes the caller's map. Color refs go through VisitColor, which stores an empty mapped
 * value as null; plain string refs go through VisitRef, after which callers blank the paired
 * display name when the new ref is empty.
 */
using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data.SFX;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Central walker/translator for asset-ref strings (TextureGuid / patternPath) on a
/// card element tree. Null / empty refs are skipped.
/// </summary>
public static class ElementAssetRefs
{
    /// <summary>Every asset ref string in the element tree (may repeat; caller dedups).</summary>
    public static List<string> Enumerate(CardElementData element)
    {
        var refs = new List<string>();
        // The callback returns null, which VisitColor and VisitRef treat as no change, so this
        // pass only collects refs and never edits the element.
        Visit(element, r => { refs.Add(r); return null; });
        return refs;
    }

    /// <summary>
    /// Rewrite every asset ref through <paramref name="map"/> (input -> new value; null =
    /// leave as-is). Returns true when anything changed.
    /// </summary>
    public static bool Rewrite(CardElementData element, Func<string, string> map)
        => Visit(element, map);

    // Single walker: a map that returns null only enumerates; else replaces.
    private static bool Visit(CardElementData element, Func<string, string> map)
    {
        // With a null element, Enumerate returns an empty list and Rewrite returns false.
        if (element == null || map == null) return false;
        bool changed = false;

        changed |= VisitColor(ref element.CustomFillColor, map);
        var cs = element.CustomStroke;
        // The stroke is read into a local, its color visited by ref, and the local written back
        // only when it changed; if the stroke type is a value type, skipping the write-back would
        // drop the change.
        if (VisitColor(ref cs.color, map)) { element.CustomStroke = cs; changed = true; }
        if (element.ExtraStrokes != null)
        {
            for (int i = 0; i < element.ExtraStrokes.Count; i++)
            {
                var e = element.ExtraStrokes[i];
                // Same copy, visit and write-back pattern for each list entry, so value-type
                // entries keep their new color.
                if (VisitColor(ref e.color, map)) { element.ExtraStrokes[i] = e; changed = true; }
            }
        }

        // Only the first matching case runs, so a subtype must appear before any listed type it
        // derives from to get its own fields visited.
        switch (element)
        {
            case TextElementData t:
                changed |= VisitColor(ref t.FontColor, map);
                break;
            case NumberElementData n:
                changed |= VisitColor(ref n.NumberColor, map);
                changed |= VisitColor(ref n.SvgFillColor, map);
                changed |= VisitColor(ref n.SvgStrokeColor, map);
                if (VisitRef(n.DefaultPipSymbolId, map, out var npip))
                { n.DefaultPipSymbolId = npip; changed = true; }
                if (n.PipSymbolMappings != null)
                    foreach (var m in n.PipSymbolMappings)
                        if (m != null && VisitRef(m.ServerAssetId, map, out var mid))
                        {
                            m.ServerAssetId = mid;
                            // A cleared ref also clears its display name.
                            if (mid.Length == 0) m.DisplayName = string.Empty;
                            changed = true;
                        }
                break;
            case LabelElementData l:
                changed |= VisitColor(ref l.FontColor, map);
                if (VisitRef(l.ImageAssetGuid, map, out var lref)) { l.ImageAssetGuid = lref; changed = true; }
                break;
            case SymbolElementData s:
                changed |= VisitColor(ref s.TintColor, map);
                changed |= VisitColor(ref s.SvgFillColor, map);
                changed |= VisitColor(ref s.SvgStrokeColor, map);
                if (VisitRef(s.TextureGuid, map, out var sref))
                {
                    s.TextureGuid = sref;
                    if (sref.Length == 0) s.AssetDisplayName = string.Empty;
                    changed = true;
                }
                break;
            case ImageElementData i:
                changed |= VisitColor(ref i.TintColor, map);
                if (VisitRef(i.TextureGuid, map, out var iref))
                {
                    i.TextureGuid = iref;
                    if (iref.Length == 0) i.AssetDisplayName = string.Empty;
                    changed = true;
                }
                break;
            default:
                break;
        }

        if (element.Rendering?.Effects != null)
        {
            foreach (var effect in element.Rendering.Effects)
            {
                switch (effect)
                {
                    case PatternOverlayData po:
                        if (VisitRef(po.patternPath, map, out var pp))
                        {
                            po.patternPath = pp;
                            if (pp.Length == 0) po.patternDisplayName = string.Empty;
                            changed = true;
                        }
                        break;
                    case ContourData co:
                        if (VisitRef(co.patternPath, map, out var cp))
                        {
                            co.patternPath = cp;
                            if (cp.Length == 0) co.patternDisplayName = string.Empty;
                            changed = true;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        return changed;
    }

    private static bool VisitColor(ref BlockColor color, Func<string, string> map)
    {
        var g = color.TextureGuid;
        if (string.IsNullOrEmpty(g)) return false;
        var mapped = map(g);
        if (mapped == null || mapped == g) return false;
        // Null or empty refs never reach the map. For example, if the map returns "" for "abc",
        // TextureGuid becomes null and the method returns true; returning "abc" or null leaves the
        // color untouched and returns false.
        color.TextureGuid = mapped.Length == 0 ? null : mapped;
        return true;
    }

    private static bool VisitRef(string current, Func<string, string> map, out string result)
    {
        // The result starts as the current value, with null turned into empty, and is replaced
        // only when the map returns a different non-null string; callers read it only when true is
        // returned, then check for an empty string to clear the display name.
        result = current ?? string.Empty;
        if (string.IsNullOrEmpty(current)) return false;
        var mapped = map(current);
        if (mapped == null || mapped == current) return false;
        result = mapped;
        return true;
    }
}
