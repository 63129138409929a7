namespace DORROVAN.Shared.Data;

/// <summary>
/// Represents a cell's value with keyword awareness.
/// Broadcast across the grid instead of a single cell ID string.
/// Each grid component (LetterGrid, WordGrid, etc.) evaluates this against its known KeywordManifest.
/// </summary>
[Serializable]
public struct CellValue
{
    /// <summary>The keyword binding ID, or null if the cell has no keyword binding. Matches CellData.BindingId.</summary>
    public string? BindingId;

    /// <summary>The keyword value ID within the linked keyword. Matches CellData.KeywordValueId.</summary>
    public string? KeywordValueId;

    /// <summary>True if the preRoll output source is KeywordValue + Forward (cycled),
    /// meaning the letter changes with each cell navigation. False for KeywordValue + Rewind.</summary>
    public bool InnerCycled;

    /// <summary>True if the postRoll output source is KeywordValue + Forward (cycled),
    /// meaning the letter changes over time. False for KeywordValue + Rewind.</summary>
    public bool OutputCycled;

    /// <summary>True if the cell value is a computed formula result rather than a plain literal.</summary>
    public bool IsComputed;

    /// <summary>True if the cell is a cell formula (start == end with a formula property).
    /// These are ignored by TextConfig but displayed as-is in the overlay.</summary>
    public bool IsCellFormula;

    /// <summary>The raw computed result string when IsComputed is true.</summary>
    public string? ComputedRaw;

    /// <summary>The computed result label text for display. Falls back to ComputedRaw if no label match.</summary>
    public string? ComputedLabel;

    /// <summary>True for placeholder cells padding a row to align with the longest row (tableau layout).</summary>
    public bool IsNull;

    /// <summary>Non-empty when evaluation itself failed (cycle, formula parse error). Such cells render
    /// red and clickable - the evaluation error is data the designer must be able to click.</summary>
    public string? ErrorCode;
}
