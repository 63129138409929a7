namespace DORROVAN.Shared.Data;

/// <summary>
/// Identifies the origin of a deck so the window manager's Create New Deck dialog
/// can show the right creation paths. Standard decks (Full 52, Reduced variants
/// from Aces down to Two) ship with the catalog and are listed as selectable
/// templates. Custom decks are anything else and become visible after a .bdat or
/// .bjson file has been imported through the existing import wizard.
/// </summary>
public enum DeckSourceKind
{
    /// <summary>A standard deck shipped as part of the system catalog (e.g. Full 52, Reduced Tens)</summary>
    Standard,

    /// <summary>A deck imported from a user-provided .bdat or .bjson file</summary>
    Custom
}
