namespace DORROVAN.Shared.Preferences;

/// <summary>How much of the layer-effects panel is shown.</summary>
public enum SfxPanelMode
{
    Simple,
    Advanced
}
