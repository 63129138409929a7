namespace DORROVAN.Shared.Scene;

/// <summary>A scene landing pad's layout: LandingPadElementData.TableauLayout's values, plus FanSpread for a fanned hand.</summary>
public enum SceneTableauLayout
{
    Down,
    Up,
    Left,
    Right,
    Staircase,
    CenterHorizontal,
    CenterVertical,
    FanSpread,
}
