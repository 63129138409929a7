using DORROVAN.Shared.Scene;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Describes the on-screen geometry and interaction flags of a card-receiving pad.
/// Width and height are derived from the left/right/top/bottom bounds; setting
/// one of them resizes the pad around its centre.
/// </summary>
[System.Serializable]
public class sDORROVAN_Component_Pad
{
    /// <summary>Left edge of the pad bounding box in world units.</summary>
    public float left;

    /// <summary>Right edge of the pad bounding box in world units.</summary>
    public float right;

    /// <summary>Top edge of the pad bounding box in world units.</summary>
    public float top;

    /// <summary>Bottom edge of the pad bounding box in world units.</summary>
    public float bottom;

    /// <summary><c>true</c> when the pad may be dragged to a new position by the player.</summary>
    public bool movable;

    /// <summary><c>true</c> when the pad may be resized.</summary>
    public bool resizeable;

    /// <summary>Minimum height in world units; <see cref="height"/> setter clamps to this floor.</summary>
    public float minimumHeight;

    /// <summary>Minimum width in world units; <see cref="width"/> setter clamps to this floor.</summary>
    public float minimumWidth;

    /// <summary>
    /// The getter uses the absolute value, so reversed bounds still give a positive width. The
    /// setter always writes left below right, normalising them.
    /// </summary>
    public float width
    {
        get => Math.Abs(right - left);
        set
        {
            float clampedWidth = Math.Max(value, minimumWidth);
            // This is the midpoint of the edges, not half the width; the pad stays centred there.
            // Example: left 0, right 10, set 4 with a minimum of 6 gives left 2, right 8.
            float halfWidth = (left + right) / 2.0f;
            left  = halfWidth - clampedWidth / 2.0f;
            right = halfWidth + clampedWidth / 2.0f;
        }
    }

    public float height
    {
        get => Math.Abs(top - bottom);
        set
        {
            float clampedHeight = Math.Max(value, minimumHeight);
            float halfHeight = (top + bottom) / 2.0f;
            // top is written above bottom, so Y grows upward here. This is the opposite direction
            // from the anchor offsets in the playfield layouter.
            top    = halfHeight + clampedHeight / 2.0f;
            bottom = halfHeight - clampedHeight / 2.0f;
        }
    }

    public Vec3 center => new((left + right) / 2.0f, (top + bottom) / 2.0f, 0f);

    /// <summary>Serialisation version; incremented when the pad format changes.</summary>
    public int version = 1;

    /// <summary>
    /// When <c>false</c>, the receiving quad is not rendered on screen.
    /// </summary>
    public bool QuadIsVisible = true;

    public sDORROVAN_Component_Pad() { }

    public sDORROVAN_Component_Pad(sDORROVAN_Component_Pad other)
    {
        CopyFrom(other);
    }

    /// <summary>Copies all fields from <paramref name="other"/>. If <paramref name="other"/> is null this is a no-op.</summary>
    public void CopyFrom(sDORROVAN_Component_Pad other)
    {
        if (other == null) return;
        // Copies the raw bounds directly, so minimum sizes are not applied to the copied edges.
        version       = other.version;
        left          = other.left;
        right         = other.right;
        top           = other.top;
        bottom        = other.bottom;
        resizeable    = other.resizeable;
        movable       = other.movable;
        minimumHeight = other.minimumHeight;
        minimumWidth  = other.minimumWidth;
        QuadIsVisible = other.QuadIsVisible;
    }

    public override string ToString() =>
        $"[Pad L={left:F3} R={right:F3} T={top:F3} B={bottom:F3} ({width:F3}x{height:F3})]";
}
