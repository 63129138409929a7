namespace DORROVAN.Shared.Scene.Logic;

/// <summary>How a card receiver picks cards; the values match LandingPadElementData.PickMode (Multiple = 2).</summary>
public enum CardReceiverPickMode
{
    None,
    PickAbove,
    Multiple,
}
