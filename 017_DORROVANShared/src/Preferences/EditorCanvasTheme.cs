namespace DORROVAN.Shared.Preferences;

/// <summary>Backdrop of the editor canvas; FollowApp uses the application theme.</summary>
public enum EditorCanvasTheme
{
    FollowApp,
    Light,
    Dark
}
