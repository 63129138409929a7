namespace DORROVAN.Shared.Scene.Logic;

/// <summary>A receiver's behaviour as the layout math reads it: Normal is the hand behaviour
/// (LandingPadBehaviorType.Hand) that sCardReceiver passes for a fanned hand.</summary>
public enum ReceiverVerticalBehavior
{
    Normal = 1,
    OneOnTop,
}
