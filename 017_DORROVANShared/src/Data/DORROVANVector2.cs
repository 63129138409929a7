/*
 * Float 2D vector struct with component-wise arithmetic operators, a length property and tolerant
 * equality. The == and != operators use the same tolerant Equals.
 */
using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Cross-platform 2D vector structure.
    /// Implemented as a struct with float x,y values.
    /// </summary>
    [Serializable]
    public struct DORROVANVector2 : IEquatable<DORROVANVector2>
    {
        public float x; // X coordinate
        public float y; // Y coordinate

        #region Constructors

        public DORROVANVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        #endregion

        #region Common Vectors

        public static readonly DORROVANVector2 Zero = new DORROVANVector2(0f, 0f);
        public static readonly DORROVANVector2 One = new DORROVANVector2(1f, 1f);

        #endregion

        #region Properties

        /// <summary>
        /// Gets the magnitude (length) of the vector.
        /// </summary>
        public float Magnitude => System.MathF.Sqrt(x * x + y * y);

        #endregion

        #region Operators

        public static DORROVANVector2 operator +(DORROVANVector2 a, DORROVANVector2 b) => new DORROVANVector2(a.x + b.x, a.y + b.y);
        public static DORROVANVector2 operator -(DORROVANVector2 a, DORROVANVector2 b) => new DORROVANVector2(a.x - b.x, a.y - b.y);
        public static DORROVANVector2 operator -(DORROVANVector2 a) => new DORROVANVector2(-a.x, -a.y);
        /// <summary>
        /// Scales both components by d. For example, (2, 3) * 0.5 gives (1, 1.5).
        /// </summary>
        public static DORROVANVector2 operator *(DORROVANVector2 a, float d) => new DORROVANVector2(a.x * d, a.y * d);
        /// <summary>
        /// Division follows IEEE float rules, so d = 0 yields infinities or NaN rather than an
        /// exception.
        /// </summary>
        public static DORROVANVector2 operator /(DORROVANVector2 a, float d) => new DORROVANVector2(a.x / d, a.y / d);

        #endregion

        #region Comparison and Equality

        public bool Equals(DORROVANVector2 other)
        {
            // Both coordinates must match within 0.00001, so tiny rounding differences still
            // compare equal.
            return Math.Abs(x - other.x) < 0.00001f && Math.Abs(y - other.y) < 0.00001f;
        }

        public override bool Equals(object obj) => obj is DORROVANVector2 other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y);

        public static bool operator ==(DORROVANVector2 left, DORROVANVector2 right) => left.Equals(right);
        public static bool operator !=(DORROVANVector2 left, DORROVANVector2 right) => !left.Equals(right);

        #endregion

        /// <summary>
        /// Both coordinates are printed to two decimals in the current culture. For example, (1.5,
        /// 2) prints as "(1.50, 2.00)".
        /// </summary>
        public override string ToString() => $"({x:F2}, {y:F2})";
    }
}
