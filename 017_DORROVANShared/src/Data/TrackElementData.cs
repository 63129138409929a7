using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Element whose size is driven by TrackSettings; Width and Height are kept in step with the track
/// geometry.
/// </summary>
public sealed class TrackElementData : CardElementData
{
    public TrackSettings Track = new();

    /// <summary>
    /// Default box of 660 x 460 is passed to the base constructor.
    /// </summary>
    public TrackElementData() : base("Score track", 660f, 460f)
    {
        BlockType = DORROVAN.Shared.Data.BlockType.Track;
    }

    public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
    {
        // Only the Track name is handled here; every other name goes to the base class.
        if (propertyName != nameof(Track)) return base.TrySetProperty(propertyName, valueJson, jsonSettings);

        var next = JsonConvert.DeserializeObject<TrackSettings>(valueJson, jsonSettings);
        // A JSON null is rejected and leaves the current settings in place.
        if (next is null) return false;
        next.Validate();

        // Preserve the element's scale when the track geometry changes.
        Width = new LengthValue(Width.Value * next.WidthMm / Track.WidthMm, Width.Unit);
        // The ratio of new to old geometry scales the box. Example: width 660 with track 330 mm
        // growing to 660 mm gives 1320. A zero old track size divides by zero.
        Height = new LengthValue(Height.Value * next.HeightMm / Track.HeightMm, Height.Unit);
        // Assigned last, because the ratios above need the old Track geometry.
        Track = next;
        return true;
    }

    /// <summary>
    /// Turns an interactive resize into track geometry and then snaps the box back to the track
    /// size.
    /// </summary>
    public override void OnAfterResize()
    {
        // The settings inspector edits millimetres, but regular resize edits this element.
        if (Width.Unit != LengthUnit.Millimeters || Height.Unit != LengthUnit.Millimeters) return;

        // Per-axis ratio of the element box to the current track size.
        var x = Width.Value / Track.WidthMm;
        var y = Height.Value / Track.HeightMm;
        // Keep a deliberate corner resize proportional: use the scale axis that moved farthest
        // from identity instead of whichever event order produced the latest measurement.
        var scale = MathF.Abs(x - 1f) >= MathF.Abs(y - 1f) ? x : y;
        // Skips NaN, infinity, zero and negative scales, such as those from a zero track size.
        if (!float.IsFinite(scale) || scale <= 0f) return;
        // The settings editor permits geometry up to 10,000 mm. Keep live resize in the same range.
        scale = MathF.Min(scale, 10000f / MathF.Max(Track.WidthMm, Track.HeightMm));

        // Cell, corner and gap sizes scale together so the layout keeps its proportions; WidthMm
        // and HeightMm are assumed to follow from them.
        Track.CellWidthMm *= scale;
        Track.CellDepthMm *= scale;
        Track.CornerMm *= scale;
        Track.GapMm *= scale;
        // Width and Height are reset from the rescaled track, which also drops movement on the
        // axis that was not chosen.
        Width = Track.WidthMm;
        Height = Track.HeightMm;
    }

    public override CardElementData CreateClone(string? cloneName = null)
    {
        // A JSON round-trip gives a deep copy of Track and every serialized field; default
        // settings are used, not any custom jsonSettings.
        var clone = JsonConvert.DeserializeObject<TrackElementData>(JsonConvert.SerializeObject(this))!;
        // A fresh id so the clone never shares identity with this element.
        clone.ElementId = System.Guid.NewGuid().ToString("N");
        clone.ElementName = cloneName ?? ElementName;
        return clone;
    }
}

/// <summary>Localized styling for one cell. Missing values keep the element/cell default.</summary>
public sealed class TrackSpaceOverride
{
    /// <summary>
    /// Per-cell override values; a null Rotation keeps the cell's own rotation.
    /// </summary>
    public bool Deleted;
    public float SizePercent = 100f;
    public float? Rotation;
    public string TemplateId = "";
    public string DeckDefinitionEnvelopePath = "";
    public List<CardValueEntry> Values = [];
}

public sealed class TrackCell
{
    public int Index;
    public bool Deleted;
    public float X, Y, W, H, Rotation;
    /// <summary>
    /// -1 means not a corner; any value of 0 or more marks a corner cell.
    /// </summary>
    public int Corner = -1;
    /// <summary>
    /// Derived from Corner, so it is left out of JSON.
    /// </summary>
    [JsonIgnore] public bool IsCorner => Corner >= 0;
    public string? Face;
    public string TemplateId = "";
    public string DeckDefinitionEnvelopePath = "";
}
