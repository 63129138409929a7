/*
 * Models a number element that shows a value either as styled text or as pips, meaning symbols
 * drawn from mapped assets, a default symbol, a keyword or a reference pip block. PipSymbolMapping
 * links one number value to a server asset. NumberElementData holds the font, colour, pip and SVG
 * styling fields and keeps four operations over them. GetSynchronizedProperties lists the names
 * that SynchronizeProperty copies from a parent element. TrySetProperty sets one field from JSON.
 * CreateClone and UpdateReferencesForDuplication build copies and point GUID links at the
 * duplicated targets. The mapping list is deep-copied through ClonePipSymbolMappings wherever it
 * is copied, so two elements never share mapping objects.
 */
namespace DORROVAN.Shared.Data;

using Newtonsoft.Json;
using System.Collections.Generic;

/// <summary>
/// Pip symbol mapping - maps a number value to a pip asset.
/// </summary>
[Serializable]
public class PipSymbolMapping
{
    /// <summary>
    /// The value to match (e.g., "1", "2", "3").
    /// </summary>
    public string Value = string.Empty;

    /// <summary>
    /// Server asset ID for this value.
    /// </summary>
    public string ServerAssetId = string.Empty;

    /// <summary>
    /// Display name for the asset (for UI purposes only).
    /// </summary>
    public string DisplayName = string.Empty;
}

/// <summary>
/// The text content is kept as a string and is not parsed here, so it can also hold non-numeric
/// symbols; NumberPipFormatter reads it by pip type.
/// </summary>
[Serializable]
public class NumberElementData : CardElementData
{
    /// <summary>
    /// Also serves as the starting PipSymbolScale, so a new element begins with 10 mm symbols.
    /// </summary>
    public const float DefaultPipSymbolSizeMm = 10f;
    public string NumberContent = "1";
    public string FontName = string.Empty;
    public float FontSize = 20f;
    public float LineHeight = 24f;
    public BlockColor NumberColor = DORROVANColor.Black;
    public TextAlignment Alignment = TextAlignment.MiddleCenter;
    public PipType PipType;
    /// <summary>
    /// A list of value-to-asset entries; lookup by Value is not done in this class, so duplicate
    /// values are not checked here.
    /// </summary>
    public List<PipSymbolMapping> PipSymbolMappings = new List<PipSymbolMapping>();
    public string PipLayoutId = string.Empty;
    public float PipSymbolScale = DefaultPipSymbolSizeMm;
    public string DefaultPipSymbolId = string.Empty;
    public string PipSymbolKeyword = string.Empty;
    public string ReferencePipBlockId = string.Empty;
    /// <summary>
    /// Left at zero by default; this class stores it but does not apply it.
    /// </summary>
    public int PipMaxSymbolsPerLine;
    /// <summary>
    /// Computed from ReferencePipBlockId rather than stored, so clearing that id to null or empty
    /// turns reference-pip mode off.
    /// </summary>
    [JsonIgnore]
    public bool IsUsingReferencePip => !string.IsNullOrEmpty(ReferencePipBlockId);
    public float PipPadding = 1f;
    public PipHorizontalAlignment PipHorizontalAlign = PipHorizontalAlignment.Center;
    public PipVerticalAlignment PipVerticalAlign = PipVerticalAlignment.Middle;
    public BlockColor SvgFillColor = DORROVANColor.White;
    public bool UseCustomSvgFillColor;
    public BlockColor SvgStrokeColor = DORROVANColor.Black;
    public float SvgStrokeWidth;
    public bool UseCustomSvgStroke;
    /// <summary>
    /// Both reference pip sizes are excluded from JSON and are absent from the synchronized list
    /// and from CreateClone, so a clone or a deserialized element starts them at zero.
    /// </summary>
    [JsonIgnore]
    public float ReferencePipWidthMm;
    [JsonIgnore]
    public float ReferencePipHeightMm;
    public bool AutoFit = true;
    public bool IsBold;
    public bool IsItalic;
    public bool IsUnderline;
    public bool IsStrikethrough;

    /// <summary>
    /// Each name returned here must have a matching case in SynchronizeProperty; a name without one
    /// is copied only if the base class handles it.
    /// </summary>
    public override List<string> GetSynchronizedProperties()
    {
        return new List<string>
        {
            nameof(NumberContent), nameof(FontName), nameof(FontSize), nameof(LineHeight),
            nameof(NumberColor), nameof(Alignment), nameof(PipType), nameof(PipSymbolMappings),
            nameof(PipLayoutId), nameof(PipSymbolScale), nameof(DefaultPipSymbolId),
            nameof(PipSymbolKeyword), nameof(ReferencePipBlockId), nameof(PipMaxSymbolsPerLine), nameof(PipPadding),
            nameof(PipHorizontalAlign), nameof(PipVerticalAlign),
            nameof(SvgFillColor), nameof(UseCustomSvgFillColor), nameof(SvgStrokeColor), nameof(SvgStrokeWidth), nameof(UseCustomSvgStroke),
            nameof(AutoFit), nameof(IsBold), nameof(IsItalic), nameof(IsUnderline), nameof(IsStrikethrough)
        };
    }

    /// <summary>
    /// The base runs first for its own shared fields; then, when the parent is also a number
    /// element, the single named field is copied. Names not listed below do nothing here.
    /// </summary>
    public override void SynchronizeProperty(CardElementData parent, string propertyName)
    {
        base.SynchronizeProperty(parent, propertyName);

        // A parent of any other element type stops here after the base copy.
        if (parent is not NumberElementData otherNumber)
            return;

        switch (propertyName)
        {
            case nameof(NumberContent):
                NumberContent = otherNumber.NumberContent;
                break;
            case nameof(FontName):
                FontName = otherNumber.FontName;
                break;
            case nameof(FontSize):
                FontSize = otherNumber.FontSize;
                break;
            case nameof(LineHeight):
                LineHeight = otherNumber.LineHeight;
                break;
            case nameof(NumberColor):
                NumberColor = otherNumber.NumberColor;
                break;
            case nameof(Alignment):
                Alignment = otherNumber.Alignment;
                break;
            case nameof(PipType):
                PipType = otherNumber.PipType;
                break;
            // The mappings get a deep copy so that later edits to either element's list or entries
            // leave the other untouched.
            case nameof(PipSymbolMappings):
                PipSymbolMappings = ClonePipSymbolMappings(otherNumber.PipSymbolMappings);
                break;
            case nameof(PipLayoutId):
                PipLayoutId = otherNumber.PipLayoutId;
                break;
            case nameof(PipSymbolScale):
                PipSymbolScale = otherNumber.PipSymbolScale;
                break;
            case nameof(DefaultPipSymbolId):
                DefaultPipSymbolId = otherNumber.DefaultPipSymbolId;
                break;
            case nameof(PipSymbolKeyword):
                PipSymbolKeyword = otherNumber.PipSymbolKeyword;
                break;
            case nameof(ReferencePipBlockId):
                ReferencePipBlockId = otherNumber.ReferencePipBlockId;
                break;
            case nameof(AutoFit):
                AutoFit = otherNumber.AutoFit;
                break;
            case nameof(IsBold):
                IsBold = otherNumber.IsBold;
                break;
            case nameof(IsItalic):
                IsItalic = otherNumber.IsItalic;
                break;
            case nameof(IsUnderline):
                IsUnderline = otherNumber.IsUnderline;
                break;
            case nameof(IsStrikethrough):
                IsStrikethrough = otherNumber.IsStrikethrough;
                break;
            case nameof(SvgFillColor):
                SvgFillColor = otherNumber.SvgFillColor;
                break;
            case nameof(UseCustomSvgFillColor):
                UseCustomSvgFillColor = otherNumber.UseCustomSvgFillColor;
                break;
            case nameof(SvgStrokeColor):
                SvgStrokeColor = otherNumber.SvgStrokeColor;
                break;
            case nameof(SvgStrokeWidth):
                SvgStrokeWidth = otherNumber.SvgStrokeWidth;
                break;
            case nameof(UseCustomSvgStroke):
                UseCustomSvgStroke = otherNumber.UseCustomSvgStroke;
                break;
            case nameof(PipMaxSymbolsPerLine):
                PipMaxSymbolsPerLine = otherNumber.PipMaxSymbolsPerLine;
                break;
            case nameof(PipPadding):
                PipPadding = otherNumber.PipPadding;
                break;
            case nameof(PipHorizontalAlign):
                PipHorizontalAlign = otherNumber.PipHorizontalAlign;
                break;
            case nameof(PipVerticalAlign):
                PipVerticalAlign = otherNumber.PipVerticalAlign;
                break;
        }
    }

    /// <summary>
    /// String fields turn a JSON null into an empty string and the mapping list turns null into an
    /// empty list, so those fields stay non-null after any update. Value-type fields take the
    /// deserialized value directly. Names not matched here go to the base, which decides the return
    /// value.
    /// </summary>
    public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
    {
        switch (propertyName)
        {
            case nameof(NumberContent):
                NumberContent = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;

            case nameof(FontName):
                FontName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;

            case nameof(FontSize):
                FontSize = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(LineHeight):
                LineHeight = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(NumberColor):
                NumberColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                return true;

            case nameof(Alignment):
                Alignment = JsonConvert.DeserializeObject<TextAlignment>(valueJson, jsonSettings);
                return true;

            case nameof(PipType):
                PipType = JsonConvert.DeserializeObject<PipType>(valueJson, jsonSettings);
                return true;

            case nameof(PipSymbolMappings):
                PipSymbolMappings = JsonConvert.DeserializeObject<List<PipSymbolMapping>>(valueJson, jsonSettings) ?? new List<PipSymbolMapping>();
                return true;

            case nameof(PipLayoutId):
                PipLayoutId = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;

            case nameof(PipSymbolScale):
                PipSymbolScale = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(DefaultPipSymbolId):
                DefaultPipSymbolId = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;

            case nameof(PipSymbolKeyword):
                PipSymbolKeyword = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;

            case nameof(ReferencePipBlockId):
                ReferencePipBlockId = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;

            case nameof(PipMaxSymbolsPerLine):
                PipMaxSymbolsPerLine = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;

            case nameof(PipPadding):
                PipPadding = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(PipHorizontalAlign):
                PipHorizontalAlign = JsonConvert.DeserializeObject<PipHorizontalAlignment>(valueJson, jsonSettings);
                return true;

            case nameof(PipVerticalAlign):
                PipVerticalAlign = JsonConvert.DeserializeObject<PipVerticalAlignment>(valueJson, jsonSettings);
                return true;

            case nameof(SvgFillColor):
                SvgFillColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                return true;
            case nameof(UseCustomSvgFillColor):
                UseCustomSvgFillColor = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(SvgStrokeColor):
                SvgStrokeColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                return true;

            case nameof(SvgStrokeWidth):
                SvgStrokeWidth = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;

            case nameof(UseCustomSvgStroke):
                UseCustomSvgStroke = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(IsBold):
                IsBold = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(IsItalic):
                IsItalic = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(IsUnderline):
                IsUnderline = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(IsStrikethrough):
                IsStrikethrough = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            case nameof(AutoFit):
                AutoFit = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;

            default:
                return base.TrySetProperty(propertyName, valueJson, jsonSettings);
        }
    }

    /// <summary>
    /// Sets the block type after the field initializers have run, so a deserialized or cloned
    /// element begins with the defaults declared above.
    /// </summary>
    public NumberElementData()
    {
        BlockType = BlockType.Number;
    }
    /// <summary>
    /// Width and height default to 15 by 20 when not given.
    /// </summary>
    public NumberElementData(string name, float width = 15f, float height = 20f) : base(name, width, height)
    {
        BlockType = BlockType.Number;
    }

    /// <summary>
    /// Starts from the parameterless constructor and overwrites every listed field. The mapping
    /// list is deep-copied, ExtraStrokes gets a new list, a null CustomShape stays null, and a
    /// missing Rendering is replaced by a fresh one before cloning.
    /// </summary>
    public override CardElementData CreateClone(string cloneName = null)
    {
        return new NumberElementData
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
            ExtraStrokes = new List<StrokeData>(ExtraStrokes),
            ZSeparationAboveMm = ZSeparationAboveMm,
            ZSeparationBelowMm = ZSeparationBelowMm,
            BlockShape = BlockShape,
            ShapeRegular = ShapeRegular,
            CornerRadiusMm = CornerRadiusMm,
            CornerStyle = CornerStyle,
            CustomShape = CustomShape?.Clone(),
            IsReferencePip = IsReferencePip,
            Rendering = (Rendering ?? new ElementRenderingData()).Clone(),
            NumberContent = NumberContent,
            FontName = FontName,
            FontSize = FontSize,
            LineHeight = LineHeight,
            NumberColor = NumberColor,
            Alignment = Alignment,
            PipType = PipType,
            PipSymbolMappings = ClonePipSymbolMappings(PipSymbolMappings),
            PipLayoutId = PipLayoutId,
            PipSymbolScale = PipSymbolScale,
            DefaultPipSymbolId = DefaultPipSymbolId,
            PipSymbolKeyword = PipSymbolKeyword,
            ReferencePipBlockId = ReferencePipBlockId,
            PipMaxSymbolsPerLine = PipMaxSymbolsPerLine,
            PipPadding = PipPadding,
            PipHorizontalAlign = PipHorizontalAlign,
            PipVerticalAlign = PipVerticalAlign,
            SvgFillColor = SvgFillColor,
            UseCustomSvgFillColor = UseCustomSvgFillColor,
            SvgStrokeColor = SvgStrokeColor,
            SvgStrokeWidth = SvgStrokeWidth,
            UseCustomSvgStroke = UseCustomSvgStroke,
            AutoFit = AutoFit,
            IsBold = IsBold,
            IsItalic = IsItalic,
            IsUnderline = IsUnderline,
            IsStrikethrough = IsStrikethrough
        };
    }

    /// <summary>Redirects the reference pip link and embedded pip color GUIDs during card duplication.</summary>
    public override bool UpdateReferencesForDuplication(IDictionary<string, string> guidTranslations, string sourceCatalogUid, string targetCatalogUid)
    {
        // Base references are redirected first, and its result seeds the changed flag, so true is
        // returned if either level changed anything.
        bool changed = base.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid);

        // An empty id or one absent from the translation map is left as it is. For example, with a
        // map from A to B, an id of A becomes B and the flag is set.
        if (!string.IsNullOrEmpty(ReferencePipBlockId) && guidTranslations.TryGetValue(ReferencePipBlockId, out string newReferenceId))
        {
            ReferencePipBlockId = newReferenceId;
            changed = true;
        }

        // Each colour is handled on a local copy, and the copy is written back and counted as a
        // change only when its own update reports one.
        BlockColor numberColorCopy = NumberColor;
        if (numberColorCopy.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
        {
            NumberColor = numberColorCopy;
            changed = true;
        }

        BlockColor svgFillCopy = SvgFillColor;
        if (svgFillCopy.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
        {
            SvgFillColor = svgFillCopy;
            changed = true;
        }

        BlockColor svgStrokeCopy = SvgStrokeColor;
        if (svgStrokeCopy.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
        {
            SvgStrokeColor = svgStrokeCopy;
            changed = true;
        }

        // True when the base, the reference pip id or any of the three colours changed.
        return changed;
    }

    /// <summary>
    /// A null source gives a new empty list. Otherwise every entry is rebuilt as a new
    /// PipSymbolMapping with the same three strings and in the same order, so the result shares no
    /// mapping objects with the source.
    /// </summary>
    public static List<PipSymbolMapping> ClonePipSymbolMappings(List<PipSymbolMapping> source)
    {
        if (source == null)
        {
            return new List<PipSymbolMapping>();
        }

        var clone = new List<PipSymbolMapping>(source.Count);
        foreach (var mapping in source)
        {
            clone.Add(
                new PipSymbolMapping
                {
                    Value = mapping.Value,
                    ServerAssetId = mapping.ServerAssetId,
                    DisplayName = mapping.DisplayName
                });
        }

        return clone;
    }
}
