namespace DORROVAN.Shared.Models {
/// <summary>
/// Per-card replacement for a single cell value.
/// </summary>
public class CardCellOverride
{
    public string OverrideRaw { get; set; }

    /// <summary>Which keyword value this override applies to.</summary>
    public string OverrideKeywordValueId { get; set; }

    public string OverrideLabel { get; set; }

    public System.DateTime SetAtUtc { get; set; }

    /// <summary>
    /// Set when this override was applied to the card from elsewhere rather than set on it
    /// directly.
    /// </summary>
    public bool IsCascaded { get; set; }
}
}
