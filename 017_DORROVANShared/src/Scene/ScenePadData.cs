namespace DORROVAN.Shared.Scene;

/// <summary>
/// Bounds and interaction flags of a game component's pad, in world units (the data-level
/// counterpart of sDORROVAN_Component_Pad).
/// </summary>
public class ScenePadData
{
    public float Left { get; set; }
    public float Right { get; set; }
    public float Top { get; set; }
    public float Bottom { get; set; }
    public bool Movable { get; set; }
    public bool Resizeable { get; set; }
}
