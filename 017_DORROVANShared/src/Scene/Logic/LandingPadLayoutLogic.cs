using ReceiverHorizontalAlignment = lanrovel.plugins.models.LayoutInfo.HorizontalAlignment;
using ReceiverVerticalAlignment = lanrovel.plugins.models.LayoutInfo.VerticalAlignment;

namespace DORROVAN.Shared.Scene.Logic
{
    /// <summary>
    /// Static, allocation-free placement math for cards on a pad. Every result is in receiver-local
    /// space, so the caller applies the pad transform afterwards.
    /// </summary>
    public static class LandingPadLayoutLogic
    {
        /// <summary>
        /// Computes where the first card sits inside the pad. Vertical 1 is centred, 2 puts the
        /// card flush with the bottom edge, and any other value puts it flush with the top.
        /// Horizontal 0 is flush left, 2 is flush right, and anything else is centred. The offset
        /// is added last. Example: pad height 100 with card height 20 and vertical 2 gives y = -50
        /// + 10 = -40.
        /// </summary>
        public static Vec3 CalculateReceiverLocalPosition(
            float padWidth,
            float padHeight,
            Vec3 cardDimensions,
            int horizontalAlignment,
            int verticalAlignment,
            Vec3 receiverOffset)
        {
            var localPosition = Vec3.Zero;

            if (verticalAlignment == 1)
                localPosition.y = 0.0f;
            else
            if (verticalAlignment == 2)
                localPosition.y = -padHeight * 0.5f + cardDimensions.y * 0.5f;
            else
                localPosition.y = padHeight * 0.5f - cardDimensions.y * 0.5f;

            if (horizontalAlignment == 0)
                localPosition.x = -padWidth * 0.5f + cardDimensions.x * 0.5f;
            else
            if (horizontalAlignment == 2)
                localPosition.x = padWidth * 0.5f - cardDimensions.x * 0.5f;
            else
                localPosition.x = 0.0f;

            localPosition = localPosition + receiverOffset;
            return localPosition;
        }

        /// <summary>
        /// Shifts the first card back by half the stack's length so the stack is centred. This only
        /// happens when the stack runs along an axis whose alignment is Center. Example: 5 cards
        /// spaced 2 on x give halfOffset 2, so the start moves by -4.
        /// </summary>
        public static Vec3 CenteredStackStart(
            Vec3 firstCardPosition,
            Vec3 vectorBetweenCards,
            int count,
            int horizontalAlignment,
            int verticalAlignment)
        {
            // With zero or one card there is nothing to centre.
            if (count <= 1)
                return firstCardPosition;

            // The dominant spacing component decides the stack axis. When |x| equals |y|, the
            // stack counts as vertical.
            bool isHorizontalStack = System.MathF.Abs(vectorBetweenCards.x) > System.MathF.Abs(vectorBetweenCards.y);
            float halfOffset = (count - 1) / 2.0f;

            if (isHorizontalStack && horizontalAlignment == ( int ) ReceiverHorizontalAlignment.Center)
            {
                return new Vec3(
                    firstCardPosition.x - vectorBetweenCards.x * halfOffset,
                    firstCardPosition.y,
                    firstCardPosition.z);
            }

            if (!isHorizontalStack && verticalAlignment == ( int ) ReceiverVerticalAlignment.Center)
            {
                return new Vec3(
                    firstCardPosition.x,
                    firstCardPosition.y - vectorBetweenCards.y * halfOffset,
                    firstCardPosition.z);
            }

            return firstCardPosition;
        }

        public static Vec3 CalculateCardLocalPosition(
            Vec3 firstCardPosition,
            Vec3 vectorBetweenCards,
            int cardIndex)
        {
            // The tiny negative z step per card puts later cards in front, so coplanar cards don't
            // z-fight. At 1000 cards the total shift is only 0.001.
            Vec3 cardLocalPosition = firstCardPosition + ( float ) cardIndex * vectorBetweenCards;
            cardLocalPosition.z -= cardIndex * 0.000001f;
            return cardLocalPosition;
        }

        /// <summary>
        /// Result of a placement query. The extra roll is applied about
        /// CardRotationAnchorInCardLocal, and both the plain stack and the heap leave that anchor
        /// at zero.
        /// </summary>
        public struct CardPlacement
        {
            public Vec3 CardLocalPosition;

            public float AdditionalZRotationDegrees;

            public Vec3 CardRotationAnchorInCardLocal;
        }

        /// <summary>
        /// Resolves the runtime placement of one card for a receiver. Hand fan is
        /// <see cref="ReceiverVerticalBehavior.Normal"/> with <c>FanCards == true</c>
        /// and uses the shared hand-fan math; every other receiver gets the plain
        /// stacked position. The caller supplies the mix-specific base values:
        /// <paramref name="firstCardPosition"/> and <paramref name="vectorBetweenCards"/>
        /// are the first card's local position and spacing vector chosen by the
        /// receiver's alignment enums.
        /// </summary>
        /// <param name="behaviorType">Receiver behavior discriminator.</param>
        /// <param name="fanCards">Whether the receiver is in hand-fan mode.</param>
        /// <param name="firstCardPosition">Receiver-local position of the first card.</param>
        /// <param name="vectorBetweenCards">Receiver-local spacing vector between cards.</param>
        /// <param name="cardDimensions">Card dimensions in world units.</param>
        /// <param name="fanPivotOffset">Fan pivot point in card-local space.</param>
        /// <param name="fanAnglePerCard">Clockwise rotation increment per card in the fan (degrees).</param>
        /// <param name="fanCenterAngle">Additional clockwise rotation applied to the entire fan (degrees).</param>
        /// <param name="cardIndex">Zero-based index of this card within the stack or fan.</param>
        /// <param name="numCards">Total card count for the stack or fan.</param>
        /// <param name="cardScalePercent">Card scale percent used by per-card fan transforms (0..100).</param>
        /// <param name="padWidth">
        /// Receiver <c>Width</c> in receiver-local units. When the fan math is
        /// active and <paramref name="fanSpreadOffset"/> would push cards past
        /// the auto-fit pitch, the spread is clamped so the outermost card's
        /// outer edge stays inside this width. Pass <c>0</c> to disable the
        /// clamp.
        /// </param>
        public static CardPlacement CalculateCardPlacement(
            int behaviorType,
            bool fanCards,
            Vec3 firstCardPosition,
            Vec3 vectorBetweenCards,
            Vec3 cardDimensions,
            Vec2 fanPivotOffset,
            float fanAnglePerCard,
            float fanCenterAngle,
            int cardIndex,
            int numCards,
            float fanSpreadOffset = 0f,
            float cardScalePercent = 100f,
            float padWidth = 0f)
        {
            var placement = new CardPlacement
            {
                AdditionalZRotationDegrees   = 0f,
                CardRotationAnchorInCardLocal = Vec3.Zero
            };

            if ((behaviorType == ( int ) ReceiverVerticalBehavior.Normal)
                && fanCards)
            {
                // A percent of zero or below falls back to full scale rather than collapsing the
                // card. Example: 50 halves width, height and pivot. Depth z is never scaled.
                float scale = (cardScalePercent > 0f) ? (cardScalePercent / 100f) : 1f;
                Vec3 scaledDims = new Vec3(
                    cardDimensions.x * scale,
                    cardDimensions.y * scale,
                    cardDimensions.z);
                Vec2 scaledPivot = new Vec2(
                    fanPivotOffset.x * scale,
                    fanPivotOffset.y * scale);

                // Auto-fit clamp: receiver width minus one card width gives the
                // maximum sane inter-card pitch. Cap the user override so heavy
                // spreads can't push edge cards past Width.
                float spread = fanSpreadOffset;
                if (padWidth > 0f && numCards > 1)
                {
                    // Example: a pad 300 wide with 60-wide cards and 5 cards gives a maximum pitch
                    // of 240/4 = 60. The clamp only lowers the spread; it never raises it.
                    float maxPitch = (padWidth - scaledDims.x) / (numCards - 1);
                    // When a card is wider than the pad, the pitch floors at zero instead of going
                    // negative, which would flip the fan order.
                    if (maxPitch < 0f) maxPitch = 0f;
                    if (spread > maxPitch) spread = maxPitch;
                }

                CalculateHandFanCardTransform(
                    firstCardPosition,
                    vectorBetweenCards,
                    scaledDims,
                    scaledPivot,
                    fanAnglePerCard,
                    fanCenterAngle,
                    spread,
                    cardIndex,
                    numCards,
                    out float fanAngleDegrees,
                    out Vec3 fanLocalPosition,
                    out Vec3 cardRotationAnchorInCardLocal);

                placement.AdditionalZRotationDegrees = fanAngleDegrees;
                placement.CardLocalPosition          = fanLocalPosition;
                placement.CardRotationAnchorInCardLocal = cardRotationAnchorInCardLocal;
                return placement;
            }

            placement.CardLocalPosition =
                CalculateCardLocalPosition(firstCardPosition, vectorBetweenCards, cardIndex);
            return placement;
        }

        /// <summary>
        /// Rotates each card about a pivot measured from the card's bottom-left corner. The centre
        /// card gets only fanCenterAngle, and cards on either side get ∓fanAnglePerCard per step.
        /// Position is compensated so that the pivot, not the card centre, stays on the resting
        /// point.
        /// </summary>
        public static void CalculateHandFanCardTransform(
            Vec3 firstCardPosition,
            Vec3 vectorBetweenCards,
            Vec3 cardDimensions,
            Vec2 fanPivotOffset,
            float fanAnglePerCard,
            float fanCenterAngle,
            float fanSpreadOffset,
            int cardIndex,
            int numCards,
            out float fanAngleDegrees,
            out Vec3 cardLocalPosition,
            out Vec3 cardRotationAnchorInCardLocal)
        {
            float cardWidth  = cardDimensions.x;
            float cardHeight = cardDimensions.y;

            // The pivot is expressed relative to the card centre. An offset of (0,0) therefore
            // means the bottom-left corner.
            cardRotationAnchorInCardLocal = new Vec3(
                -cardWidth  * 0.5f + fanPivotOffset.x,
                -cardHeight * 0.5f + fanPivotOffset.y,
                0f);

            float centerIndex = (numCards - 1) * 0.5f;
            // Example: 5 cards at 10° per card gives the card at index 0 +20° and the card at
            // index 4 −20°, so the angle falls from left to right.
            fanAngleDegrees = (cardIndex - centerIndex) * -fanAnglePerCard + fanCenterAngle;

            var fanRotation        = Quat.Euler(0f, 0f, fanAngleDegrees);
            var restingPoint       = vectorBetweenCards * ( float ) cardIndex;
            var positionFromCenter = firstCardPosition + restingPoint
                                     - fanRotation * cardRotationAnchorInCardLocal;

            cardLocalPosition = positionFromCenter;

            // The spread is added symmetrically around the centre index, so the middle card never
            // moves sideways.
            if (System.MathF.Abs(fanSpreadOffset) > 1E-07f)
                cardLocalPosition.x += (cardIndex - centerIndex) * fanSpreadOffset;
        }

        /// <summary>
        /// Procedural per-card jitter for the
        /// <see cref="ReceiverVerticalBehavior.OneOnTop"/> heap pose
        /// (<c>OverlapCards=true</c>). Each card gets a deterministic XY offset
        /// and roll (replay-stable given the same seed) bounded by
        /// <paramref name="maxOffsetMm"/> and <paramref name="maxRotationDegrees"/>.
        /// The returned <see cref="CardPlacement.CardLocalPosition"/> is the base
        /// anchor + per-card jitter; the per-card Z layering is left to the caller
        /// (the helper produces the XY/roll component only). The jittered rotation is
        /// applied via <see cref="CardPlacement.AdditionalZRotationDegrees"/> +
        /// <see cref="CardPlacement.CardRotationAnchorInCardLocal"/> so the same
        /// downstream pivot machinery the fan uses applies for the heap.
        /// </summary>
        /// <param name="firstCardPosition">Receiver-local anchor (top card pose).</param>
        /// <param name="maxOffsetMm">Maximum per-card XY offset (mm).</param>
        /// <param name="maxRotationDegrees">Maximum per-card roll (degrees, ±).</param>
        /// <param name="cardIndex">Zero-based global card index in the stack.</param>
        /// <param name="padSeed">Per-pad / per-receiver seed so different receivers
        /// produce different patterns. Pair with <see cref="StableHash32"/> of the
        /// card path for run-to-run reproducibility.</param>
        public static CardPlacement CalculateHeapCardPlacement(
            Vec3 firstCardPosition,
            float maxOffsetMm,
            float maxRotationDegrees,
            int cardIndex,
            uint padSeed)
        {
            // Multiplying the index scatters neighbouring cards across the seed space before
            // hashing. The int product may wrap, which is harmless here.
            uint mix = padSeed ^ ( uint ) (cardIndex * 0x165667B1);

            uint r1 = XorShift32(mix);
            // The low 16 bits map to [-1, 1], then get scaled by the maximum. The same step is
            // repeated for Y and the roll, with each draw chained from the previous one.
            float offX = (( float ) (r1 & 0xFFFFu) / 65535f * 2f - 1f) * maxOffsetMm;

            uint r2 = XorShift32(r1);
            float offY = (( float ) (r2 & 0xFFFFu) / 65535f * 2f - 1f) * maxOffsetMm;

            uint r3 = XorShift32(r2);
            float rollDeg = (( float ) (r3 & 0xFFFFu) / 65535f * 2f - 1f) * maxRotationDegrees;

            return new CardPlacement
            {
                CardLocalPosition = firstCardPosition + new Vec3(offX, offY, 0f),
                AdditionalZRotationDegrees = rollDeg,
                CardRotationAnchorInCardLocal = Vec3.Zero
            };
        }

        /// <summary>XorShift32 hash step. Deterministic, no allocation.</summary>
        public static uint XorShift32(uint x)
        {
            // A seed of zero always returns zero, so a mix value of zero gives a card with no
            // jitter.
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            return x;
        }

        /// <summary>FNV-1a 32-bit hash for stable, deterministic per-card seeding.</summary>
        public static uint StableHash32(string str)
        {
            // FNV-1a hashes per UTF-16 char rather than per byte. An empty string returns the
            // offset basis.
            uint hash = 0x811C9DC5u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 0x01000193u;
            }
            return hash;
        }
    }
}
