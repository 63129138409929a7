namespace DORROVAN.Shared.Preferences;

/// <summary>What the mouse wheel does on the canvas.</summary>
public enum ScrollBehaviorMode
{
    Zoom,
    Pan
}
