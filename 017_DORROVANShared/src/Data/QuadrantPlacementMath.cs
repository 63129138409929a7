using System.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Provides mathematical calculations for mirroring child objects or tokens across a card's corner quadrants
    /// (left/right X-oriented and top/bottom Y-oriented). This class implements the logic for quadrant-based
    /// placement system where objects can be copied from one quadrant to another by mirroring their positions,
    /// rotations, and scaling based on the quadrant relationship between source and target.
    /// Decoupled from CardElement and CardPipOption - works directly with vectors and quadrant enums.
    /// </summary>
    public static class QuadrantPlacementMath
    {
        /// <summary>
        /// Calculates the quadrant based on a position within the card bounds.
        /// The card is divided into 4 quadrants: TopLeft, TopRight, BottomLeft, BottomRight.
        /// </summary>
        /// <param name="position">The position to check</param>
        /// <param name="cardWidthMM">Card width in MM</param>
        /// <param name="cardHeightMM">Card height in MM</param>
        /// <returns>The quadrant containing this position</returns>
        public static QuadrantPlacement GetQuadrantFromPosition(DORROVANVector2 position, float cardWidthMM, float cardHeightMM)
        {
            // Split card into quadrants at center
            float centerX = cardWidthMM / 2f;
            float centerY = cardHeightMM / 2f;

            // Determine which quadrant based on position relative to center
            DORROVANVector2 relativePos = position - new DORROVANVector2(centerX, centerY);

            // A point exactly on the centre line counts as right or bottom, since only strictly
            // negative offsets go left or top.
            if (relativePos.x < 0)
            {
                // Left side
                return relativePos.y < 0 ? QuadrantPlacement.TopLeft : QuadrantPlacement.BottomLeft;
            }
            else
            {
                // Right side
                return relativePos.y < 0 ? QuadrantPlacement.TopRight : QuadrantPlacement.BottomRight;
            }
        }

        /// <summary>
        /// Calculates the position of a child element when mirrored into a target quadrant.
        /// This function preserves the element's position relative to the nearest parent quadrant edges
        /// before applying any card-space mirroring, ensuring child elements maintain their relationship to the parent.
        /// </summary>
        /// <param name="targetQuadrant">The target quadrant for the destination</param>
        /// <param name="parentPosition">Parent element position (top-left anchor)</param>
        /// <param name="parentSize">Parent element size (includes scaling)</param>
        /// <param name="cardWidthMM">Card width in MM</param>
        /// <param name="cardHeightMM">Card height in MM</param>
        /// <returns>The calculated position in the target quadrant</returns>
        public static DORROVANVector2 CalculateChildPositionInQuadrant(
            QuadrantPlacement targetQuadrant,
            DORROVANVector2 parentPosition,
            DORROVANVector2 parentSize,
            float cardWidthMM,
            float cardHeightMM)
        {
            // Determine parent's current quadrant
            QuadrantPlacement parentQuadrant = GetQuadrantFromPosition(parentPosition, cardWidthMM, cardHeightMM);

            // Calculate child's position relative to parent's quadrant edges BEFORE mirroring
            DORROVANVector2 relativeOffset = CalculateOffsetFromQuadrantEdges(
                parentPosition, parentSize, parentQuadrant, cardWidthMM, cardHeightMM);

            // Now mirror into target quadrant while keeping the same relative distance to parent's quadrant edges
            return CalculatePositionFromQuadrantOffset(
                relativeOffset, parentSize, targetQuadrant, cardWidthMM, cardHeightMM);
        }

        /// <summary>
        /// Gets the rotation adjustment needed for a specific quadrant.
        /// Top quadrants: 0°, Bottom quadrants: 180°.
        /// </summary>
        public static float GetRotationForQuadrant(QuadrantPlacement quadrant)
        {
            // Only top against bottom changes the base rotation; left and right share the same
            // angle.
            switch (quadrant)
            {
                case QuadrantPlacement.TopLeft:
                case QuadrantPlacement.TopRight:
                    return 0f;
                case QuadrantPlacement.BottomLeft:
                case QuadrantPlacement.BottomRight:
                    return 180f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Calculates the mirrored rotation for a child element when placed in a target quadrant.
        /// The adjustment is the difference between target and source quadrant base rotations so that
        /// importing back to the same quadrant yields the original rotation (round-trip safe).
        /// </summary>
        /// <param name="sourceRotationDegrees">Original rotation in degrees</param>
        /// <param name="sourceQuadrant">Source quadrant that the rotation is relative to</param>
        /// <param name="targetQuadrant">Target quadrant to mirror into</param>
        /// <returns>Mirrored rotation in degrees (normalized to [0, 360))</returns>
        public static float GetMirroredRotation(float sourceRotationDegrees, QuadrantPlacement sourceQuadrant, QuadrantPlacement targetQuadrant)
        {
            // The base rotations cancel when source and target are the same quadrant, so a round
            // trip returns the input angle.
            float adjustment = GetRotationForQuadrant(targetQuadrant) - GetRotationForQuadrant(sourceQuadrant);
            // C# % keeps the sign, so -90 stays -90 here and is lifted to 270 on the next line.
            float result = (sourceRotationDegrees + adjustment) % 360f;
            if (result < 0f) result += 360f;
            return result;
        }

        /// <summary>
        /// Pure function: calculates the offset (distance from relevant card edges) for a position within a quadrant.
        /// </summary>
        /// <param name="position">Element position</param>
        /// <param name="size">Element size (used for the distance to the right and bottom edges)</param>
        /// <param name="quadrant">The quadrant placement</param>
        /// <param name="cardWidthMM">Card width in MM</param>
        /// <param name="cardHeightMM">Card height in MM</param>
        /// <returns>The offset vector from relevant card edges</returns>
        private static DORROVANVector2 CalculateOffsetFromQuadrantEdges(
            DORROVANVector2 position,
            DORROVANVector2 size,
            QuadrantPlacement quadrant,
            float cardWidthMM,
            float cardHeightMM)
        {
            // Right and bottom quadrants measure to the element's far edge, so its size is added
            // before subtracting from the card size.
            switch (quadrant)
            {
                case QuadrantPlacement.TopLeft:
                    return new DORROVANVector2(position.x, position.y);

                case QuadrantPlacement.TopRight:
                    // On a 63 mm wide card, an element at x = 50 with width 10 sits 3 mm from the
                    // right edge.
                    return new DORROVANVector2(cardWidthMM - (position.x + size.x), position.y);

                case QuadrantPlacement.BottomLeft:
                    return new DORROVANVector2(position.x, cardHeightMM - (position.y + size.y));

                case QuadrantPlacement.BottomRight:
                    return new DORROVANVector2(cardWidthMM - (position.x + size.x), cardHeightMM - (position.y + size.y));

                default:
                    return DORROVANVector2.Zero;
            }
        }

        /// <summary>
        /// Pure function: calculates position from an offset within a quadrant.
        /// </summary>
        /// <param name="offset">The offset vector from relevant card edges</param>
        /// <param name="size">Element size</param>
        /// <param name="quadrant">The target quadrant placement</param>
        /// <param name="cardWidthMM">Card width in MM</param>
        /// <param name="cardHeightMM">Card height in MM</param>
        /// <returns>The calculated position vector</returns>
        private static DORROVANVector2 CalculatePositionFromQuadrantOffset(
            DORROVANVector2 offset,
            DORROVANVector2 size,
            QuadrantPlacement quadrant,
            float cardWidthMM,
            float cardHeightMM)
        {
            // This is the inverse of CalculateOffsetFromQuadrantEdges; both must use the same edge
            // rules or mirrored positions drift.
            switch (quadrant)
            {
                case QuadrantPlacement.TopLeft:
                    return new DORROVANVector2(offset.x, offset.y);

                case QuadrantPlacement.TopRight:
                    // A 3 mm offset with width 10 on a 63 mm card puts the element back at x = 50.
                    return new DORROVANVector2(cardWidthMM - offset.x - size.x, offset.y);

                case QuadrantPlacement.BottomLeft:
                    return new DORROVANVector2(offset.x, cardHeightMM - offset.y - size.y);

                case QuadrantPlacement.BottomRight:
                    return new DORROVANVector2(cardWidthMM - offset.x - size.x, cardHeightMM - offset.y - size.y);

                default:
                    return DORROVANVector2.Zero;
            }
        }
    }
}
