using System;
using System.Globalization;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Value type for editing the four individual corner radii of a card.
    ///
    /// Corners are stored in the LOCAL frame and expressed in millimetres.
    /// </summary>
    [Serializable]
    public readonly struct CardCornerRadii : System.IEquatable<CardCornerRadii>
    {
        public readonly float TopLeft;
        public readonly float TopRight;
        public readonly float BottomRight;
        public readonly float BottomLeft;

        /// <summary>Default card corner rounding, in mm.</summary>
        public const float DefaultRadiusMm = 3f;

        /// <summary>
        /// One-based index of a card's back side. Side 1 is the front, side 2 the back, whose
        /// corners are the <see cref="Mirrored"/> shape of the front.
        /// </summary>
        public const int BackSideIndex = 2;

        public CardCornerRadii(float topLeft, float topRight, float bottomRight, float bottomLeft)
        {
            TopLeft = topLeft;
            TopRight = topRight;
            BottomRight = bottomRight;
            BottomLeft = bottomLeft;
        }

        public static CardCornerRadii Zero => new CardCornerRadii(0, 0, 0, 0);

        public static CardCornerRadii Uniform(float radius) => new CardCornerRadii(radius, radius, radius, radius);

        /// <summary>
        /// The corner radii a card takes from its size metadata
        /// (see <see cref="CardSizeData.UseUniformCorners"/>) — uniform uses
        /// <see cref="CardSizeData.UniformCornerRadius"/>, non-uniform uses the four individual
        /// <c>TopLeftCornerRadius</c> / <c>TopRightCornerRadius</c> / <c>BottomLeftCornerRadius</c> /
        /// <c>BottomRightCornerRadius</c> corners. Without size data, the default radius on every corner.
        /// </summary>
        public static CardCornerRadii FromSizeData(CardSizeData sizeData)
        {
            // A card without size data gets the 3 mm default on every corner.
            if (sizeData == null) return Uniform(DefaultRadiusMm);
            return sizeData.UseUniformCorners
                ? Uniform(sizeData.UniformCornerRadius)
                : new CardCornerRadii(
                    sizeData.TopLeftCornerRadius, sizeData.TopRightCornerRadius,
                    sizeData.BottomRightCornerRadius, sizeData.BottomLeftCornerRadius);
        }

        /// <summary>True when all four corners share the same radius.</summary>
        public bool IsUniform => System.Math.Abs(TopLeft - TopRight) < 0.001f
            && System.Math.Abs(TopLeft - BottomRight) < 0.001f
            && System.Math.Abs(TopLeft - BottomLeft) < 0.001f;

        /// <summary>True when every corner is a flat square corner (no rounding at all).</summary>
        public bool IsZero => TopLeft <= 0f && TopRight <= 0f && BottomRight <= 0f && BottomLeft <= 0f;

        /// <summary>The largest corner radius (mm).</summary>
        public float Max => System.Math.Max(System.Math.Max(TopLeft, TopRight), System.Math.Max(BottomRight, BottomLeft));

        /// <summary>
        /// These corner radii mirrored left-to-right (TL↔TR, BR↔BL) — the shape the corners
        /// take on the back face.
        /// </summary>
        public CardCornerRadii Mirrored => new CardCornerRadii(TopRight, TopLeft, BottomLeft, BottomRight);

        /// <summary>
        /// The corner radii this shape takes on the given side — identity on the
        /// front, <see cref="Mirrored"/> on the back (<see cref="BackSideIndex"/>).
        /// </summary>
        public CardCornerRadii ForSide(int sideIndex) => sideIndex == BackSideIndex ? Mirrored : this;

        /// <summary>Multiply every corner by a common factor (e.g. mm → CSS px).</summary>
        public CardCornerRadii Scale(float factor) => new CardCornerRadii(
            TopLeft * factor, TopRight * factor, BottomRight * factor, BottomLeft * factor);

        /// <summary>
        /// Scale these corner radii down, if needed, so the two corners sharing any card edge
        /// (TL+TR on the top edge, BL+BR on the bottom edge, TL+BL down the left edge, TR+BR down
        /// the right edge) never together exceed that edge's length; overlapping rounding arcs
        /// would render as a malformed corner. Negative radii are treated as zero.
        /// Returns a new instance with every corner proportionally reduced (preserving their
        /// relative shape) so the worst-offending shared edge exactly fits, or the radii
        /// unchanged when nothing overlaps at the given size.
        /// </summary>
        public CardCornerRadii ClampToBox(float width, float height)
        {
            // Keeps the smallest scale found so far; an edge whose corner sum is zero cannot
            // overflow and leaves it unchanged.
            static float MinRatio(float current, float side, float sum) =>
                sum > 0f && (side / sum) < current ? side / sum : current;

            // Negative radii are zeroed before the sums so they cannot shrink an edge total and
            // hide an overflow.
            float tl = System.Math.Max(0f, TopLeft), tr = System.Math.Max(0f, TopRight);
            float br = System.Math.Max(0f, BottomRight), bl = System.Math.Max(0f, BottomLeft);
            float ratio = 1f;
            // Worked number: width 60 with TL 40 and TR 40 gives 60/80 = 0.75, so every corner is
            // scaled by 0.75.
            ratio = MinRatio(ratio, width, tl + tr);  // top edge
            ratio = MinRatio(ratio, width, bl + br);  // bottom edge
            ratio = MinRatio(ratio, height, tl + bl); // left edge
            ratio = MinRatio(ratio, height, tr + br); // right edge
            // When nothing overflows the radii are still returned with negatives zeroed, not the
            // original instance.
            if (ratio >= 1f) return new CardCornerRadii(tl, tr, br, bl);
            return new CardCornerRadii(tl * ratio, tr * ratio, br * ratio, bl * ratio);
        }

        /// <summary>
        /// Format as a CSS <c>border-radius</c> value expressed in px at the given pixels-per-mm.
        /// The longer 4-value form is always emitted so all four corners keep distinct radii.
        /// </summary>
        public string ToCssPx(float pxPerMm)
        {
            // Only scales; unlike the percent form, no clamping to the card box is done here.
            var c = Scale(pxPerMm);
            return string.Format(CultureInfo.InvariantCulture,
                "{0:F1}px {1:F1}px {2:F1}px {3:F1}px",
                c.TopLeft, c.TopRight, c.BottomRight, c.BottomLeft);
        }

        /// <summary>
        /// Format as a CSS <c>border-radius</c> elliptical value in percentages of the
        /// card's width/height, after clamping the radii to the card box. Because CSS corner
        /// radii are per-axis and percentages resolve against the element box, sending
        /// horizontal and vertical halves makes a non-square card's corners follow its actual
        /// edge arcs. Returns "0" for a card without positive size.
        /// </summary>
        public string ToCssPercent(float widthMm, float heightMm)
        {
            // Guards the divisions below; a zero or negative dimension would produce infinite or
            // negative percentages.
            if (widthMm <= 0f || heightMm <= 0f) return "0";
            // Clamps first so no pair of horizontal or vertical percentages sharing an edge passes
            // 100%.
            var c = ClampToBox(widthMm, heightMm);
            return string.Format(CultureInfo.InvariantCulture,
                "{0:F2}% {1:F2}% {2:F2}% {3:F2}% / {4:F2}% {5:F2}% {6:F2}% {7:F2}%",
                c.TopLeft / widthMm * 100f,
                c.TopRight / widthMm * 100f,
                c.BottomRight / widthMm * 100f,
                c.BottomLeft / widthMm * 100f,
                c.TopLeft / heightMm * 100f,
                c.TopRight / heightMm * 100f,
                c.BottomRight / heightMm * 100f,
                c.BottomLeft / heightMm * 100f);
        }

        /// <summary>Implicit widening from a single float so existing scalar call sites compile unchanged.</summary>
        public static implicit operator CardCornerRadii(float uniformRadius) => Uniform(uniformRadius);

        /// <summary>
        /// Tolerance compares each corner separately in mm; Equals below uses exact float equality
        /// instead.
        /// </summary>
        public bool ApproximatelyEquals(CardCornerRadii other, float toleranceMm = 0.01f) =>
            System.Math.Abs(TopLeft - other.TopLeft) <= toleranceMm &&
            System.Math.Abs(TopRight - other.TopRight) <= toleranceMm &&
            System.Math.Abs(BottomRight - other.BottomRight) <= toleranceMm &&
            System.Math.Abs(BottomLeft - other.BottomLeft) <= toleranceMm;

        /// <summary>
        /// Exact comparison keeps Equals consistent with GetHashCode; values that differ only
        /// within tolerance are unequal here.
        /// </summary>
        public bool Equals(CardCornerRadii other) =>
            TopLeft.Equals(other.TopLeft) && TopRight.Equals(other.TopRight)
            && BottomRight.Equals(other.BottomRight) && BottomLeft.Equals(other.BottomLeft);

        public override bool Equals(object? obj) => obj is CardCornerRadii other && Equals(other);

        public override int GetHashCode() => System.HashCode.Combine(TopLeft, TopRight, BottomRight, BottomLeft);

        public static bool operator ==(CardCornerRadii a, CardCornerRadii b) => a.Equals(b);

        public static bool operator !=(CardCornerRadii a, CardCornerRadii b) => !a.Equals(b);

        /// <inheritdoc/>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0:0.##}/{1:0.##}/{2:0.##}/{3:0.##}mm", TopLeft, TopRight, BottomRight, BottomLeft);
    }
}
