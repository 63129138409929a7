using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Serialisable stroke descriptor for shape outlines.
    /// Dash fields are only read when type == StrokeType.Dashed.
    /// </summary>
    [Serializable]
    public struct StrokeData
    {
        public BlockColor      color;
        public float           width;          // stroke width in mm (0 = no visible stroke)
        public float           opacity;        // 0.0 = hidden … 1.0 = fully opaque
        /// <summary>
        /// Values above half the short side are expected to give the same circle as exactly half.
        /// </summary>
        public float           borderRadius;   // mm; 0 = square corners, ≥0.5×shortSide = circle
        public StrokeType      type;
        public StrokePosition  position;
        /// <summary>
        /// Measured in mm, the same units as width and borderRadius.
        /// </summary>
        public float           insetMm;        // mm gap between fill edge and stroke inner edge
        public float           dashLengthMm;   // Dashed only: length of each drawn segment (mm)
        /// <summary>
        /// Example: with 33% the dash pattern repeats about three times around the outline.
        /// </summary>
        public float           dashCyclePercent; // Dashed only: cycle length as % of shape perimeter

        /// <summary>
        /// A new value each call. The colour is preset, so setting width above zero is enough to
        /// show a grey outline.
        /// </summary>
        public static StrokeData Default => new StrokeData
        {
            color           = new DORROVANColor(0.6f, 0.6f, 0.6f, 0.8f),
            width           = 0f,    // 0mm = transparent / invisible stroke
            opacity         = 1f,
            borderRadius    = 0f,
            type            = StrokeType.Solid,
            position        = StrokePosition.Center,
            insetMm         = 0f,
            dashLengthMm    = 6f,
            dashCyclePercent = 33f,
        };
    }
}
