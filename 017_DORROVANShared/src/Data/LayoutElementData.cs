/*
 * Holds the settings of a layout element, a group that places its members along a main axis, with
 * gap, padding, justification, cross-axis alignment, wrapping, member order and per-axis
 * autosizing. Both constructors mark the element as a layout block and reset the group outline, so
 * a new layout has no custom stroke and square corners. TrySetProperty applies one named property
 * from a JSON string and hands any other name to the base class. CreateClone builds a
 * field-by-field copy. LengthValue pairs a number with a unit and converts between millimetres and
 * a fraction of a reference size.
 */
namespace DORROVAN.Shared.Data;

using Newtonsoft.Json;
using DORROVAN.Shared.Scene.Logic;

/// <summary>
/// Data-model element that organizes its members within a layout.
/// </summary>
[Serializable]
public class LayoutElementData : GroupElementData
{
    /// <summary>
    /// Main-axis gap between layout members, in mm.
    /// </summary>
    public float GapMm;

    /// <summary>
    /// How members are distributed along the main axis.
    /// </summary>
    public FlexJustify JustifyContent;

    /// <summary>
    /// How members sit along the cross axis.
    /// </summary>
    public FlexAlign AlignItems;

    /// <summary>
    /// Padding inside the layout boundary.
    /// </summary>
    public float PaddingMm;

    /// <summary>
    /// When true, members that overflow the main axis wrap onto a new line on
    /// the cross axis (CSS <c>flex-wrap: wrap</c>).
    /// </summary>
    public bool Wrap;

    /// <summary>
    /// What ordering rules drive member placement inside the layout.
    /// </summary>
    public FlexMemberOrder MemberOrder;

    /// <summary>Whether the layout grows to fit its members along the X axis.</summary>
    public AxisAutoSize AutosizeH;

    /// <summary>Whether the layout grows to fit its members along the Y axis.</summary>
    public AxisAutoSize AutosizeV;

    /// <summary>
    /// When <see cref="AutosizeH"/> or <see cref="AutosizeV"/> is active, which point
    /// the layout stays glued to.
    /// </summary>
    public CardAnchorPoint AutosizeAnchor;

    /// <summary>
    /// Direction the layout stacks its members.
    /// </summary>
    public FlexDirection FlexDirection = FlexDirection.Row;

    /// <summary>
    /// Runs before any object initializer, so in CreateClone the outline reset done here is then
    /// overwritten by the source element's stroke and corner values.
    /// </summary>
    public LayoutElementData()
    {
        BlockType = BlockType.Layout;
        ClearGroupOutline();
    }

    /// <summary>
    /// Width and height default to 200 by 80 and go to the base constructor; the block type and
    /// outline reset are then applied on top of whatever the base set.
    /// </summary>
    public LayoutElementData(string name, float width = 200f, float height = 80f)
        : base(name, width, height)
    {
        BlockType = BlockType.Layout;
        ClearGroupOutline();
    }

    /// <summary>
    /// Layout container element starts without a custom outline and with square corners.
    /// </summary>
    private void ClearGroupOutline()
    {
        HasCustomStroke = false;
        IsNoColorStroke = false;
        CustomStroke = StrokeData.Default;
        CornerRadiusMm = 0f;
    }

    /// <summary>
    /// Matches the name against this class's own fields and deserializes the JSON into that field's
    /// type, returning true; any name not listed here falls through to the base class, which
    /// decides the result.
    /// </summary>
    public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
    {
        switch (propertyName)
        {
            case nameof(LayoutElementData.FlexDirection):
                FlexDirection = JsonConvert.DeserializeObject<FlexDirection>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.GapMm):
                GapMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.JustifyContent):
                JustifyContent = JsonConvert.DeserializeObject<FlexJustify>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.AlignItems):
                AlignItems = JsonConvert.DeserializeObject<FlexAlign>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.PaddingMm):
                PaddingMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.Wrap):
                Wrap = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.MemberOrder):
                MemberOrder = JsonConvert.DeserializeObject<FlexMemberOrder>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.AutosizeH):
                AutosizeH = JsonConvert.DeserializeObject<AxisAutoSize>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.AutosizeV):
                AutosizeV = JsonConvert.DeserializeObject<AxisAutoSize>(valueJson, jsonSettings);
                return true;

            case nameof(LayoutElementData.AutosizeAnchor):
                AutosizeAnchor = JsonConvert.DeserializeObject<CardAnchorPoint>(valueJson, jsonSettings);
                return true;

            default:
                return base.TrySetProperty(propertyName, valueJson, jsonSettings);
        }
    }

    /// <summary>
    /// ExtraStrokes gets a new list, so adding to or removing from the clone's list leaves the
    /// source list unchanged. A null CustomShape stays null, and a null Rendering becomes a fresh
    /// ElementRenderingData before cloning, so the clone always has one.
    /// </summary>
    public override CardElementData CreateClone(string cloneName = null)
    {
        return new LayoutElementData
        {
            ElementName = cloneName ?? ElementName,
            KeywordId = KeywordId,
            BlockType = BlockType,
            PositionX = PositionX,
            PositionY = PositionY,
            Anchor = Anchor,
            RotationDegrees = RotationDegrees,
            Width = Width,
            Height = Height,
            IsVisible = IsVisible,
            MirrorHorizontal = MirrorHorizontal,
            MirrorVertical = MirrorVertical,
            HasCustomFillColor = HasCustomFillColor,
            CustomFillColor = CustomFillColor,
            IsNoColorFill = IsNoColorFill,
            HasCustomStroke = HasCustomStroke,
            CustomStroke = CustomStroke,
            IsNoColorStroke = IsNoColorStroke,
            ExtraStrokes = new System.Collections.Generic.List<StrokeData>(ExtraStrokes),
            CornerRadiusMm = CornerRadiusMm,
            CornerStyle = CornerStyle,
            ZSeparationAboveMm = ZSeparationAboveMm,
            ZSeparationBelowMm = ZSeparationBelowMm,
            BlockShape = BlockShape,
            ShapeRegular = ShapeRegular,
            CustomShape = CustomShape?.Clone(),
            IsReferencePip = IsReferencePip,
            Rendering = (Rendering ?? new ElementRenderingData()).Clone(),
            SiteIndex = SiteIndex,
            FlexDirection = FlexDirection,
            GapMm = GapMm,
            JustifyContent = JustifyContent,
            AlignItems = AlignItems,
            PaddingMm = PaddingMm,
            Wrap = Wrap,
            MemberOrder = MemberOrder,
            AutosizeH = AutosizeH,
            AutosizeV = AutosizeV,
            AutosizeAnchor = AutosizeAnchor,
        };
    }
}

/// <summary>
/// Percentages are stored as fractions of the reference size, so 0.5 with an 80 mm reference
/// converts to 40 mm.
/// </summary>
[Serializable]
public struct LengthValue : IEquatable<LengthValue>
{
    public float Value;
    public LengthUnit Unit;

    public LengthValue(float value, LengthUnit unit = LengthUnit.Millimeters)
    {
        Value = value;
        Unit = unit;
    }

    /// <summary>
    /// Any unit other than Percentage returns Value unchanged, as if it were already millimetres.
    /// </summary>
    public float ToMillimeters(float referenceSize)
    {
        return Unit switch
        {
            LengthUnit.Millimeters => Value,
            LengthUnit.Percentage => Value * referenceSize,
            _ => Value
        };
    }

    /// <summary>
    /// A 20 mm value with an 80 mm reference gives 0.25. A reference of zero or less returns Value
    /// unchanged instead of dividing.
    /// </summary>
    public float ToPercentage(float referenceSize)
    {
        return Unit switch
        {
            LengthUnit.Percentage => Value,
            LengthUnit.Millimeters => referenceSize > 0 ? Value / referenceSize : Value,
            _ => Value
        };
    }

    /// <summary>
    /// An unrecognised target unit takes the percentage path.
    /// </summary>
    public float GetValueInUnit(LengthUnit targetUnit, float referenceSize)
    {
        return targetUnit switch
        {
            LengthUnit.Millimeters => ToMillimeters(referenceSize),
            LengthUnit.Percentage => ToPercentage(referenceSize),
            _ => ToPercentage(referenceSize)
        };
    }

    public static LengthValue FromMillimeters(float value) => new(value, LengthUnit.Millimeters);
    public static LengthValue FromPercentage(float value) => new(value, LengthUnit.Percentage);

    /// <summary>
    /// A bare float such as 12f converts to 12 millimetres.
    /// </summary>
    public static implicit operator LengthValue(float value) => new(value, LengthUnit.Millimeters);

    /// <summary>
    /// Two values count as equal when they differ by less than 0.00001 and share a unit; the hash
    /// code still combines the exact Value.
    /// </summary>
    public bool Equals(LengthValue other) => MathF.Abs(Value - other.Value) < 0.00001f && Unit == other.Unit;
    public override bool Equals(object? obj) => obj is LengthValue other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Value, Unit);
    public static bool operator ==(LengthValue left, LengthValue right) => left.Equals(right);
    public static bool operator !=(LengthValue left, LengthValue right) => !left.Equals(right);

    public override string ToString()
    {
        // Any unit other than Millimeters gets the "%" suffix, and the number is printed with two
        // decimals as stored, so the fraction 0.25 prints as "0.25%".
        string unitSuffix = Unit == LengthUnit.Millimeters ? "mm" : "%";
        return $"{Value:F2}{unitSuffix}";
    }
}
