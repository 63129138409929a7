namespace DORROVAN.Shared.Data.SFX
{
    /// <summary>
    /// Resolution-agnostic unit model for the SFX editor. Distances are specified and displayed
    /// in millimeters. Distance-typed fields are stored as pixels at the reference density
    /// (5 px/mm); the editor converts at its display and serialization boundaries.
    /// </summary>
    public static class SfxUnits
    {
        public const float ReferencePpm = 5f;

        public static float PxToMm(float pxAtReference) => pxAtReference / ReferencePpm;

        public static float MmToPx(float mm) => mm * ReferencePpm;

        /// <summary>Maps any finite degree value into (-180, 180].</summary>
        public static float NormalizeAngleDeg(float degrees)
        {
            // The C# remainder keeps the sign of the dividend, so −270 gives −270 and then becomes
            // 90.
            float a = degrees % 360f;
            if (a <= -180f) a += 360f;
            else if (a > 180f) a -= 360f;
            return a;
        }
    }
}
