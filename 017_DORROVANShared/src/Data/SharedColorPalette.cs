using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Shared color palette - all color options used across the UI
    /// </summary>
    public static class SharedColorPalette
    {
        // Constants for palette layout
        public const int ColorsPerRow = 4;

        /// <summary>Base fixed palette - cannot be removed.</summary>
        public static readonly DORROVANColor[] BaseColors = new DORROVANColor[]
        {
            new DORROVANColor(1f, 1f, 1f, 1f),           // White
            new DORROVANColor(1f, 1f, 0.8f, 1f),         // Cream
            new DORROVANColor(1f, 0.9f, 0.8f, 1f),       // Peach
            new DORROVANColor(1f, 0.8f, 0.8f, 1f),       // Pink
            new DORROVANColor(0.8f, 1f, 0.8f, 1f),       // Light Green
            new DORROVANColor(0.8f, 0.9f, 1f, 1f),       // Light Blue
            new DORROVANColor(0.9f, 0.8f, 1f, 1f),       // Lavender
            new DORROVANColor(1f, 1f, 0.6f, 1f),         // Yellow
            new DORROVANColor(1f, 0.6f, 0.2f, 1f),       // Orange
            new DORROVANColor(1f, 0.2f, 0.2f, 1f),       // Red
            new DORROVANColor(0.2f, 0.8f, 0.2f, 1f),     // Green
            new DORROVANColor(0.2f, 0.6f, 1f, 1f),       // Blue
            new DORROVANColor(0.5f, 0.2f, 0.8f, 1f),     // Purple
            new DORROVANColor(0.6f, 0.4f, 0.2f, 1f),     // Tan
            new DORROVANColor(0.4f, 0.2f, 0.1f, 1f),     // Brown
            new DORROVANColor(0.8f, 0.1f, 0.1f, 1f),     // Dark Red

            new DORROVANColor(0.1f, 0.4f, 0.1f, 1f),     // Dark Green
            new DORROVANColor(0.1f, 0.3f, 0.6f, 1f),     // Dark Blue
            new DORROVANColor(0.3f, 0.1f, 0.5f, 1f),     // Dark Purple
            new DORROVANColor(0f, 0f, 0f, 0f),           // None/Clear
            new DORROVANColor(0.8f, 0.8f, 0.8f, 1f),     // Light Gray
            new DORROVANColor(0.6f, 0.6f, 0.6f, 1f),     // Gray
            new DORROVANColor(0.4f, 0.4f, 0.4f, 1f),     // Dark Gray
            new DORROVANColor(0f, 0f, 0f, 1f),           // Black
        };

        // Custom colors added by clients at runtime.
        private static readonly List<DORROVANColor> s_CustomColors = new List<DORROVANColor>();

        /// <summary>Full palette: BaseColors followed by any clients colors.</summary>
        public static DORROVANColor[] Colors
        {
            // Builds a new array on every read, so callers may modify it without touching the
            // palette, and index lookups should cache it.
            get
            {
                var result = new List<DORROVANColor>(BaseColors.Length + s_CustomColors.Count);
                // Base colours come first, so their indices stay fixed whatever custom colours are
                // added.
                result.AddRange(BaseColors);
                result.AddRange(s_CustomColors);
                return result.ToArray();
            }
        }

        /// <summary>
        /// Replace clients's custom colors.
        /// Exact duplicates of baseColors are dropped - the baseColors always win eg. index0 is always white.
        /// </summary>
        public static void SetCustomColors(IList<DORROVANColor> colors)
        {
            // Cleared before the null check, so passing null removes all custom colours.
            s_CustomColors.Clear();
            if (colors == null) return;

            foreach (var c in colors)
            {
                if (IsBasePaletteColor(c))      continue;
                // Duplicates within the incoming list are also dropped, keeping the first
                // occurrence.
                if (ContainsApproximately(s_CustomColors, c)) continue;
                s_CustomColors.Add(c);
            }
        }

        /// <summary>public API for adding a custom color</summary>
        public static void AddCustomColor(DORROVANColor color)
        {
            // Alpha is part of the match, so an opaque black is a base colour, but a
            // semi-transparent black is a new colour.
            if (IsBasePaletteColor(color))          return;   // duplicate of baseColors color
            if (ContainsApproximately(s_CustomColors, color)) return; // duplicate of a clients color
            s_CustomColors.Add(color);
        }

        /// <summary>True if the colour is approximately one of the built-in base palette colours.</summary>
        public static bool IsBasePaletteColor(DORROVANColor color)
        {
            foreach (var c in BaseColors)
                if (ApproximatelyEqual(c, color)) return true;
            return false;
        }

        private static bool ContainsApproximately(IEnumerable<DORROVANColor> list, DORROVANColor color)
        {
            foreach (var c in list)
                if (ApproximatelyEqual(c, color)) return true;
            return false;
        }

        private static bool ApproximatelyEqual(DORROVANColor a, DORROVANColor b)
        {
            // The tolerance absorbs float round-off from serialisation; colours closer than
            // 1/10000 on every channel are treated as equal.
            const float eps = 0.0001f;
            return Math.Abs(a.r - b.r) < eps &&
                   Math.Abs(a.g - b.g) < eps &&
                   Math.Abs(a.b - b.b) < eps &&
                   Math.Abs(a.a - b.a) < eps;
        }
    }
}
