namespace DORROVAN.Shared.Scene.Logic;

/// <summary>A child's rect inside its group, in millimetres, as <see cref="FlexLayoutLogic.Arrange"/> places it.</summary>
public struct FlexRect
{
    public float X;
    public float Y;
    public float W;
    public float H;
}
