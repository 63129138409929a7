namespace DORROVAN.Shared.Scene.Logic;

public enum ReceiverVerticalAlignment
{
    Bottom,
    Center,
    Top,
}
