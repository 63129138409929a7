namespace DORROVAN.Shared.Preferences;

/// <summary>Preferred UI font size.</summary>
public enum FontSize
{
    Small,
    Medium,
    Large
}
