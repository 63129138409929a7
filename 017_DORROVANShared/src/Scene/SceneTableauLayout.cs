namespace DORROVAN.Shared.Scene;

/// <summary>A scene landing pad's layout: LandingPadElementData.TableauLayout's values, plus FanSpread for a fanned hand.
/// FanSpread is 1, the hand behaviour (LandingPadBehaviorType.Hand) that CardReceiverLogic passes on to the fan placement.</summary>
public enum SceneTableauLayout
{
    Down,
    Up,
    Left,
    Right,
    Staircase,
    CenterHorizontal,
    CenterVertical,
    FanSpread = 1,
}
