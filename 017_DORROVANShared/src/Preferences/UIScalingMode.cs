namespace DORROVAN.Shared.Preferences;

/// <summary>How the UI scale is chosen; the stored scale factor applies only to Manual.</summary>
public enum UIScalingMode
{
    Auto,
    Manual
}
