using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Represents an alignment guide line to display during alignment
    /// </summary>
    public readonly struct GuideInfo(float positionMm, bool isHorizontal, DORROVANColor color, bool isLocal = false)
        : IEquatable<GuideInfo>
    {
        /// <summary>
        /// Only rounded position, orientation and IsLocal take part in equality, so two guides of
        /// different colour at the same place count as one.
        /// </summary>
        public readonly float PositionMm = positionMm; // Distance from page center in mm
        public readonly bool IsHorizontal = isHorizontal;
        public readonly DORROVANColor Color = color; // Color based on alignment strategy type
        public readonly bool IsLocal = isLocal; // true = element-relative (moves with element), false = absolute page coordinate

        public bool Equals(GuideInfo other)
        {
            // Positions are compared after rounding to 0.01 mm, so 10.004 and 10.001 are equal.
            // Two values that round to different hundredths are not equal even when very close,
            // for example 10.004 and 10.006.
            return IsHorizontal == other.IsHorizontal &&
                   IsLocal == other.IsLocal &&
                   Math.Round(PositionMm, 2) == Math.Round(other.PositionMm, 2);
        }

        public override bool Equals(object obj)
        {
            return obj is GuideInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash uses the same rounded position and the same fields as Equals, which keeps
            // equal guides in the same hash bucket; if the rounding changes in one place it must
            // change in the other.
            return HashCode.Combine(IsHorizontal, IsLocal, Math.Round(PositionMm, 2));
        }
    }
}
