namespace DORROVAN.Shared.Preferences;

/// <summary>Application theme; System follows the platform's light or dark setting.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark
}
