namespace DORROVAN.Shared.Scene;

/// <summary>A quaternion rotation (x, y, z, w) — mirrors Unity's representation.</summary>
public struct Quat
{
    /// <summary>
    /// Identity is (0,0,0,1): multiplying by it leaves a rotation or vector unchanged.
    /// </summary>
    public static readonly Quat Identity = new Quat(0f, 0f, 0f, 1f);

    public float x;
    public float y;
    public float z;
    public float w;

    public Quat(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    /// <summary>
    /// Builds a quaternion from Euler angles in degrees, applying Z then X then Y — the convention Unity uses.
    /// </summary>
    public static Quat Euler(float xDeg, float yDeg, float zDeg)
    {
        const float D2R = (float)(System.Math.PI / 180.0);
        // Half angles are used because a quaternion encodes half the rotation angle, e.g. 90°
        // becomes 45° inside the sin/cos terms.
        float hx = xDeg * D2R * 0.5f;
        float hy = yDeg * D2R * 0.5f;
        float hz = zDeg * D2R * 0.5f;

        float cx = (float)System.Math.Cos(hx), sx = (float)System.Math.Sin(hx);
        float cy = (float)System.Math.Cos(hy), sy = (float)System.Math.Sin(hy);
        float cz = (float)System.Math.Cos(hz), sz = (float)System.Math.Sin(hz);

        return new Quat(
            cy * sx * cz + sy * cx * sz,
            sy * cx * cz - cy * sx * sz,
            cy * cx * sz - sy * sx * cz,
            cy * cx * cz + sy * sx * sz);
    }

    /// <summary>
    /// Decomposes this quaternion into Euler angles (x, y, z) in degrees, clamping the x angle
    /// to ±90° at the singularity.
    /// </summary>
    public Vec3 ToEulerDeg()
    {
        const double R2D = 180.0 / System.Math.PI;

        // Angle about Y from the Z-then-X-then-Y decomposition that Euler uses; Atan2 keeps the
        // full ±180° range.
        float sinrCosp = 2f * (w * y + x * z);
        float cosrCosp = 1f - 2f * (x * x + y * y);
        float rotY = (float)(System.Math.Atan2(sinrCosp, cosrCosp) * R2D);

        // Asin is only defined on [-1, 1]; rounding can push sinp slightly past it, so values at
        // or beyond ±1 snap to ±90° instead of producing NaN.
        float sinp = 2f * (w * x - y * z);
        float rotX = System.Math.Abs(sinp) >= 1f
            ? (float)(System.Math.Sign(sinp) * 90.0)
            : (float)(System.Math.Asin(sinp) * R2D);

        float sinyCosp = 2f * (w * z + x * y);
        float cosyCosp = 1f - 2f * (x * x + z * z);
        float rotZ = (float)(System.Math.Atan2(sinyCosp, cosyCosp) * R2D);

        return new Vec3(rotX, rotY, rotZ);
    }

    /// <summary>
    /// Hamilton product: a * b applies b first, then a. The order matters because quaternion
    /// multiplication does not commute.
    /// </summary>
    public static Quat operator *(Quat a, Quat b) => new Quat(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    /// <summary>
    /// Rotates v by expanding q into a 3x3 rotation matrix; assumes q is unit length, otherwise the
    /// result is also scaled.
    /// </summary>
    public static Vec3 operator *(Quat q, Vec3 v)
    {
        float x2 = q.x + q.x;
        float y2 = q.y + q.y;
        float z2 = q.z + q.z;
        float xx = q.x * x2;
        float yy = q.y * y2;
        float zz = q.z * z2;
        float xy = q.x * y2;
        float xz = q.x * z2;
        float yz = q.y * z2;
        float wx = q.w * x2;
        float wy = q.w * y2;
        float wz = q.w * z2;
        return new Vec3(
            (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
            (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
            (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
    }

    public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
}
