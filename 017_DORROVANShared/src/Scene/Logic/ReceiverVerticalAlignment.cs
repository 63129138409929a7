namespace DORROVAN.Shared.Scene.Logic;

/// <summary>A receiver's vertical alignment, in the order CalculateReceiverLocalPosition reads it
/// (0 top, 1 centre, 2 bottom).</summary>
public enum ReceiverVerticalAlignment
{
    Top,
    Center,
    Bottom,
}
