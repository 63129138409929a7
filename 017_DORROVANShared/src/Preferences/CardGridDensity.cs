namespace DORROVAN.Shared.Preferences;

/// <summary>Spacing of the card grids.</summary>
public enum CardGridDensity
{
    Compact,
    Normal,
    Comfortable
}
