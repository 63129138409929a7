using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Structured per-kind badge — replaces Badges.razor.cs's
/// inline HTML; lets the AD Avalonia row render qty +
/// kind-icon without HTML round-trip.
/// </summary>
public class ComponentBadgeInfo
{
    /// <summary>
    /// Text members have no default, so they are null until set.
    /// </summary>
    public string BadgeText { get; set; }
    public string BadgeClass { get; set; }
    public int? PlayfieldSeats { get; set; }
    public int? DiceSides { get; set; }
    public string LastEditText { get; set; }
    /// <summary>
    /// DateTime defaults to MinValue when left unset.
    /// </summary>
    public DateTime ModifiedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
