namespace DORROVAN.Shared.Services;

/// <summary>Status of a <see cref="DeckFromLayoutResult"/>.</summary>
public enum DeckFromLayoutStatus
{
    Failed,
    DeckWithoutLayout,
    WithLayout,
    WithLayoutButCardsMissing
}
