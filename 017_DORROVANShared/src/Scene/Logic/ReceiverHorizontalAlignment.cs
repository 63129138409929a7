namespace DORROVAN.Shared.Scene.Logic;

public enum ReceiverHorizontalAlignment
{
    Left,
    Center,
    Right,
}
