/*
 * Holds a label's or button's settings as public fields and exposes them through explicit
 * ITextualElementData members that read and write the same fields. TrySetProperty is the write
 * path by property name: it matches the name, deserializes the JSON text into that field's type,
 * stores it and returns true, and passes any other name to the base class. AutoSize is not stored;
 * it is computed from AutosizeH and AutosizeV, so those two fields decide auto-sizing whichever
 * path sets it.
 */
using System;

using Newtonsoft.Json;

using DORROVAN.Shared.Data;

using DORROVAN.Shared.Scene.Logic;


namespace DORROVAN.Shared.Data;

/// <summary>
/// Data for a LabelElement — a text display element that can optionally serve as a button.
/// </summary>
[Serializable]
public class LabelElementData : CardElementData, ITextualElementData
{
    public int SiteIndex = 0;
    public int GroupIndex = 0;
    public LabelSequenceID SequenceID;
    public int SequenceIndex = 0;
    public AxisAutoSize AutosizeH = AxisAutoSize.Fit; // "Auto-size Horiz / Vert".
    public AxisAutoSize AutosizeV = AxisAutoSize.Fit;
    public CardAnchorPoint AutosizeAnchor; // The anchor that resizing pins.
    public float DesignWidthMm = 0f;
    public float DesignHeightMm = 0f; // See DesignWidthMm.
    public string TextContent = "Label";
    public string FontName = string.Empty;
    public float FontSize = 14.0f;
    /// <summary>
    /// The default is 1.2 times the default FontSize of 14. The two are separate fields, so
    /// changing one never updates the other.
    /// </summary>
    public float LineHeight = 16.8f;
    public BlockColor FontColor = BlockColor.FromColor(DORROVANColor.White);
    public LabelPadding Padding = LabelPadding.Small;
    public TextAlignment Alignment = TextAlignment.MiddleCenter;

    /// <summary>
    /// JsonIgnore keeps this derived flag out of Newtonsoft serialization, so saved data carries
    /// only AutosizeH and AutosizeV.
    /// </summary>
    [JsonIgnore]
    public bool AutoSize
    {
        // The flag is true when either axis differs from Fit. For example, H = Fit and V set to
        // another mode gives true, and both Fit gives false.
        get { return AutosizeH != AxisAutoSize.Fit || AutosizeV != AxisAutoSize.Fit; }
        set { } // Setter needed for deserialization compatibility; no-op since AutosizeH/V are the source of truth.
    }
    public bool IsBold = false; // Per-element text formatting.
    public bool IsItalic = false; // See IsBold.
    public bool IsUnderline = false; // See IsBold.
    public bool IsStrikethrough = false; // See IsBold.
    public bool ShowBackground = false;
    public bool ShowDefaultImage = false;
    public string ImageAssetGuid = ""; // Guid of the image asset applied to the label.

    public bool IsEditable = false;

    /// <summary>
    /// These explicit members add no logic. A caller holding the interface reads and writes the
    /// same public fields as a caller holding the class.
    /// </summary>
    string ITextualElementData.TextContent
    {
        get { return TextContent; }
        set { TextContent = value; }
    }

    string ITextualElementData.FontName
    {
        get { return FontName; }
        set { FontName = value; }
    }

    float ITextualElementData.FontSize
    {
        get { return FontSize; }
        set { FontSize = value; }
    }

    float ITextualElementData.LineHeight
    {
        get { return LineHeight; }
        set { LineHeight = value; }
    }

    BlockColor ITextualElementData.FontColor
    {
        get { return FontColor; }
        set { FontColor = value; }
    }

    TextAlignment ITextualElementData.Alignment
    {
        get { return Alignment; }
        set { Alignment = value; }
    }

    /// <summary>
    /// AutoFit maps to AutoSize, so reading it reflects the two axis fields. Setting it through the
    /// interface changes nothing.
    /// </summary>
    bool ITextualElementData.AutoFit
    {
        get { return AutoSize; }
        set { AutoSize = value; }
    }

    bool ITextualElementData.IsBold
    {
        get { return IsBold; }
        set { IsBold = value; }
    }

    bool ITextualElementData.IsItalic
    {
        get { return IsItalic; }
        set { IsItalic = value; }
    }

    bool ITextualElementData.IsUnderline
    {
        get { return IsUnderline; }
        set { IsUnderline = value; }
    }

    bool ITextualElementData.IsStrikethrough
    {
        get { return IsStrikethrough; }
        set { IsStrikethrough = value; }
    }

    /// <summary>
    /// The field initializers supply every default, and only the block type is set here.
    /// </summary>
    public LabelElementData() : base()
    {
        this.BlockType = BlockType.Label;
    }

    /// <summary>
    /// A Button gets the text "Button" and a visible background. Any other block type uses the name
    /// as its text. For example, ("Score") gives TextContent "Score" with ShowBackground left
    /// false.
    /// </summary>
    public LabelElementData(string name, BlockType blockType = BlockType.Label, float width = 60f, float height = 20f)
        : base(name, width, height)
    {
        this.BlockType = blockType;
        TextContent = blockType == BlockType.Button ? "Button" : name;
        if (blockType == BlockType.Button)
            ShowBackground = true;
    }


    /// <summary>
    /// The switch matches names exactly and is case-sensitive, so "fontsize" falls through to the
    /// base class. Each handled case returns true once the field is assigned. Malformed JSON makes
    /// JsonConvert throw before any field changes.
    /// </summary>
    public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
    {
        switch (propertyName)
        {
            case "SiteIndex":
                SiteIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;
            case "GroupIndex":
                GroupIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;
            case "SequenceID":
                SequenceID = JsonConvert.DeserializeObject<LabelSequenceID>(valueJson, jsonSettings);
                return true;
            case "SequenceIndex":
                SequenceIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;
            case "TextContent":
                // A JSON null becomes an empty string, so TextContent, FontName and ImageAssetGuid
                // never hold null after being set here.
                TextContent = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;
            case "FontName":
                FontName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;
            case "FontSize":
                FontSize = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;
            case "LineHeight":
                LineHeight = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;
            case "FontColor":
                FontColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                return true;
            case "AutosizeH":
                AutosizeH = JsonConvert.DeserializeObject<AxisAutoSize>(valueJson, jsonSettings);
                return true;
            case "AutosizeV":
                AutosizeV = JsonConvert.DeserializeObject<AxisAutoSize>(valueJson, jsonSettings);
                return true;
            case "Padding":
                Padding = JsonConvert.DeserializeObject<LabelPadding>(valueJson, jsonSettings);
                return true;
            case "AutosizeAnchor":
                AutosizeAnchor = JsonConvert.DeserializeObject<CardAnchorPoint>(valueJson, jsonSettings);
                return true;
            case "DesignWidthMm":
                DesignWidthMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;
            case "DesignHeightMm":
                DesignHeightMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                return true;
            // The value is still parsed, so bad JSON throws. The no-op setter then discards it
            // while true is returned, and AutosizeH and AutosizeV keep their current values.
            case "AutoSize": // Legacy — older module files still carry the single flag.
                AutoSize = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;
            case "Alignment":
                Alignment = JsonConvert.DeserializeObject<TextAlignment>(valueJson, jsonSettings);
                return true;
            case "IsBold":
                IsBold = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;
            case "IsItalic":
                IsItalic = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;
            case "IsUnderline":
                IsUnderline = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;
            case "IsStrikethrough":
                IsStrikethrough = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;
            case "ImageAssetGuid":
                ImageAssetGuid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                return true;
            case "IsEditable":
                IsEditable = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                return true;
            default:
                // The base class decides the result for names this class does not handle,
                // including the shared element properties.
                return base.TrySetProperty(propertyName, valueJson, jsonSettings);
        }
    }
}
