using DORROVAN.Shared.Serialization.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Persisted print preview page layout settings. All measurements in millimetres except
/// <see cref="OppositionThicknessPt"/> and <see cref="CutCropThicknessPt"/> (preview pt → PDF conversion).
/// </summary>
public class PrintPreviewSettings
{
    /// <summary>
    /// Margins default to zero; page size defaults to A4 portrait in millimetres.
    /// </summary>
    public float MarginTopBottomMm;
    public float MarginLeftRightMm;
    public float PageWidthMm = 210f;
    public float PageHeightMm = 297f;

    /// <summary>Vertical gap between card R1 and R1+cardH (same column).</summary>
    public float SpacingVerticalMm = 5f;

    /// <summary>Horizontal gap between C1 and C2 (edges, not center distance).</summary>
    public float SpacingHorizontalMm = 5f;

    public bool SpacingBorderless;
    public FillOrder Order = FillOrder.RowMajor;
    public CardSides Sides = CardSides.Both;

    public bool PageNumberEnabled;
    public VPos PageNumberVPos = VPos.Bottom;
    public HPos PageNumberHPos = HPos.Center;
    /// <summary>
    /// Colours are stored as eight-digit RGBA hex, so the trailing FF is full opacity.
    /// </summary>
    [JsonConverter(typeof(HexColorStringConverter))]
    public string PageNumberColor = "#000000FF";

    public bool OppositionEnabled;
    /// <summary>
    /// Thickness is in points, unlike the millimetre fields around it.
    /// </summary>
    public float OppositionThicknessPt = 2f;
    [JsonConverter(typeof(HexColorStringConverter))]
    public string OppositionColor = "#FF00FFFF";
    public float OppositionOffsetMm = 15f;
    public LinePattern OppositionStyle = LinePattern.Solid;

    public bool CutCropEnabled;
    public float CutCropThicknessPt = 1f;
    [JsonConverter(typeof(HexColorStringConverter))]
    public string CutCropColor = "#49B7E9FF";
    public LinePattern CutCropStyle = LinePattern.Dashed;

    public bool TrimIntersectionsEnabled;
    /// <summary>
    /// Trim intersection size is also in points.
    /// </summary>
    public float TrimIntersectSizePt = 3f;
    [JsonConverter(typeof(HexColorStringConverter))]
    public string TrimIntersectColor = "#000000FF";
    public TrimShape TrimIntersectShape = TrimShape.Plus;

    public enum FillOrder { ColumnMajor, RowMajor, Optimized }
    public enum CardSides { Both, Fronts, Backs }
    public enum VPos { Top, Center, Bottom }
    public enum HPos { Left, Center, Right }
    public enum LinePattern { Solid, Dashed, Dots }
    public enum TrimShape { Plus, Circle, Square, Diamond }

    /// <summary>
    /// MemberwiseClone is a shallow copy; all fields here are value types, enums or immutable
    /// strings, so the clone shares no mutable state.
    /// </summary>
    public PrintPreviewSettings Clone() => (PrintPreviewSettings)MemberwiseClone();

    /// <summary>Default A4 portrait, solid defaults: opposition #FF00FFFF thickness 2pt; cut #49B7E9FF thickness 1pt; trim #000000FF.</summary>
    public static PrintPreviewSettings A4Default() => new();
}
