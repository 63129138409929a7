namespace DORROVAN.Shared.Scene.Logic;

public enum ReceiverVerticalBehavior
{
    Normal,
    OneOnTop,
}
