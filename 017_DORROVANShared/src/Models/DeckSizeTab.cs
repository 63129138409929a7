namespace DORROVAN.Shared.Models;

/// <summary>The deck settings' size tab: the standard sizes or the saved custom sizes.</summary>
public enum DeckSizeTab
{
    Standard,
    Saved,
}
