using System;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;

/// <summary>
/// Model that represents a card block with its element data.
/// Encapsulates the bidirectional relationship between CardElementData and block properties.
/// </summary>
public class CardBlockModel
{
    #region Constants
    
    /// <summary>
    /// Reference pixels per millimeter for virtual coordinate space.
    /// The virtual card is 186.25mm × 261.25mm, which at 5 pixels/mm gives 931.25px × 1306.25px.
    /// This is the canonical coordinate space for all card element positions and sizes.
    /// It matches the ESCPOS_NATIVE rendering resolution for pixel-perfect designer/print alignment.
    /// </summary>
    private const float kReferencePixelsPerMm = 5.0f;
    #endregion

    #region Private Fields

    private readonly CardElementData m_ElementData;
    private float m_PixelsPerMm = kReferencePixelsPerMm;
    private float m_FontScaleMultiplier = 1.0f;
    
    // Custom content positioning state
    private bool m_HasCustomContentPositioning = false;
    private float m_CustomContentLeftMm = 0f;
    /// <summary>
    /// These defaults are only placeholders until UpdateCustomContentPositioning,
    /// ClearCustomContentPositioning or a deserialize call sets real values; with custom
    /// positioning off, the getters never read them.
    /// </summary>
    private float m_CustomContentTopMm = 0f;
    private float m_CustomContentWidthMm = 100f;
    private float m_CustomContentHeightMm = 100f;
    private float m_BlockRotation = 0f;
    private float m_ContentRotation = 0f;
    private bool m_ContentFlippedHorizontal = false;
    private bool m_ContentFlippedVertical = false;
    
    // Properties that are not serialized directly from element data
    private Nullable<BlockColor> m_CustomFillColor;
    private Nullable<StrokeData> m_CustomStroke;
    private bool m_IsNoColorFill = false;
    private bool m_IsNoColorStroke = false;
    private string m_BackgroundImageFilename;
    private int m_BackgroundImageWidthPercent = 100;
    private int m_BackgroundImageHeightPercent = 100;

    #endregion

    #region Constructor

    /// <summary>
    /// Creates a new CardBlockModel from CardElementData.
    /// </summary>
    /// <param name="elementData">The underlying element data (must not be null).</param>
    /// <param name="pixelsPerMm">Pixels per millimeter for coordinate conversion (default 5.0f for reference resolution).</param>
    public CardBlockModel(CardElementData elementData, float pixelsPerMm = kReferencePixelsPerMm)
    {
        // The element data is fixed for the life of the model; BlockType, IsChild and ElementName
        // are read through it, so they cannot change independently.
        m_ElementData = elementData ?? throw new ArgumentNullException(nameof(elementData));
        // A zero or negative density would make every pixel-to-mm division below fail or flip
        // sign, so it falls back to 5 px/mm instead of throwing.
        m_PixelsPerMm = pixelsPerMm > 0 ? pixelsPerMm : kReferencePixelsPerMm;
    }

    #endregion

    #region Properties - Element Data Access

    /// <summary>
    /// Gets the underlying CardElementData (read-only access).
    /// </summary>
    public CardElementData ElementData => m_ElementData;

    /// <summary>
    /// Gets the block type (read-only, cannot be changed after construction).
    /// </summary>
    public BlockType BlockType => m_ElementData.BlockType;

    /// <summary>
    /// Gets whether this is a child element (read-only, cannot be changed after construction).
    /// </summary>
    public bool IsChild => m_ElementData.IsChild;

    /// <summary>
    /// Gets the element name (read-only, cannot be changed after construction).
    /// </summary>
    public string ElementName => m_ElementData.ElementName;

    /// <summary>
    /// Get/Set the pixels per millimeter for coordinate conversion.
    /// Used when converting virtual space positions to/from pixel coordinates.
    /// Should match the DPI setting of the rendering backend (e.g., 5.0f for 127 DPI).
    /// </summary>
    public float PixelsPerMm
    {
        get => m_PixelsPerMm;
        set
        {
            // Rejecting zero and negatives here keeps every division by m_PixelsPerMm finite; the
            // old value stays in effect and only a warning is logged.
            if (value <= 0)
            {
                DLogger.LogWarning(this, $"CardBlockModel: Invalid pixelsPerMm value {value}, ignoring");
                return;
            }
            m_PixelsPerMm = value;
        }
    }

    /// <summary>
    /// Get/Set the font scale multiplier applied to this block during rendering.
    /// Defaults to 1.0. Used when the block has been resized in the designer —
    /// the multiplier represents the resize ratio so that text renders at the
    /// size the user visually set, boosting DPI to compensate.
    /// </summary>
    public float FontScaleMultiplier
    {
        get => m_FontScaleMultiplier;
        set
        {
            // A non-positive multiplier would give zero or negative font density, so the value is
            // ignored and the previous one kept.
            if (value <= 0)
            {
                DLogger.LogWarning(this, $"CardBlockModel: Invalid fontScaleMultiplier value {value}, ignoring");
                return;
            }
            m_FontScaleMultiplier = value;
        }
    }

    /// <summary>
    /// Effective pixels per millimeter for font rendering, combining the base DPI
    /// with the resize-based scale multiplier.
    /// </summary>
    public float FontPixelsPerMm => m_PixelsPerMm * m_FontScaleMultiplier;

    #endregion

    #region Methods - Convenience Getters

    /// <summary>
    /// Get the block's position in millimeters as a DORROVANVector2.
    /// </summary>
    public DORROVANVector2 GetBlockPositionMm()
    {
        // PositionX, PositionY, Width and Height are read with .Value, so the element data must
        // have them set before any of these getters run.
        return new DORROVANVector2(m_ElementData.PositionX.Value, m_ElementData.PositionY.Value);
    }

    /// <summary>
    /// Get the block's size in millimeters as a DORROVANVector2.
    /// </summary>
    public DORROVANVector2 GetBlockSizeMm()
    {
        return new DORROVANVector2(m_ElementData.Width.Value, m_ElementData.Height.Value);
    }

    /// <summary>
    /// Get the block's position in pixels as a DORROVANVector2.
    /// </summary>
    public DORROVANVector2 GetBlockPositionPixels()
    {
        // Position in pixels is mm times density; at 5 px/mm a block at 10 mm × 20 mm sits at 50
        // px × 100 px.
        return new DORROVANVector2(
            m_ElementData.PositionX.Value * m_PixelsPerMm,
            m_ElementData.PositionY.Value * m_PixelsPerMm
        );
    }

    /// <summary>
    /// Get the block's size in pixels as a DORROVANVector2.
    /// </summary>
    public DORROVANVector2 GetBlockSizePixels()
    {
        return new DORROVANVector2(
            m_ElementData.Width.Value * m_PixelsPerMm,
            m_ElementData.Height.Value * m_PixelsPerMm
        );
    }

    /// <summary>
    /// Get whether custom content positioning is enabled.
    /// </summary>
    public bool HasCustomContentPositioning => m_HasCustomContentPositioning;

    /// <summary>
    /// Get custom content positioning left position in millimeters.
    /// </summary>
    public float CustomContentLeftMm => m_CustomContentLeftMm;

    /// <summary>
    /// Get custom content positioning top position in millimeters.
    /// </summary>
    public float CustomContentTopMm => m_CustomContentTopMm;

    /// <summary>
    /// Get custom content positioning width in millimeters.
    /// </summary>
    public float CustomContentWidthMm => m_CustomContentWidthMm;

    /// <summary>
    /// Get custom content positioning height in millimeters.
    /// </summary>
    public float CustomContentHeightMm => m_CustomContentHeightMm;

    /// <summary>
    /// Get the content's position in pixels as a DORROVANVector2.
    /// If custom content positioning is not enabled, returns DORROVANVector2.Zero.
    /// </summary>
    public DORROVANVector2 GetContentPositionPixels()
    {
        // Without custom positioning, content fills the block from its own top-left, so the offset
        // is zero and the size is the whole block.
        if (!m_HasCustomContentPositioning)
        {
            return DORROVANVector2.Zero;
        }
        return new DORROVANVector2(
            m_CustomContentLeftMm * m_PixelsPerMm,
            m_CustomContentTopMm * m_PixelsPerMm
        );
    }

    /// <summary>
    /// Get the content's size in pixels as a DORROVANVector2.
    /// If custom content positioning is not enabled, returns the block's size in pixels.
    /// </summary>
    public DORROVANVector2 GetContentSizePixels()
    {
        if (!m_HasCustomContentPositioning)
        {
            return GetBlockSizePixels();
        }
        return new DORROVANVector2(
            m_CustomContentWidthMm * m_PixelsPerMm,
            m_CustomContentHeightMm * m_PixelsPerMm
        );
    }

    /// <summary>
    /// Update custom content positioning from a vector in pixels.
    /// This method converts pixel values back to virtual space mm and updates custom positioning fields.
    /// </summary>
    /// <param name="positionPixels">Content position in pixels (absolute from block top-left).</param>
    /// <param name="sizePixels">Content size in pixels.</param>
    public void UpdateCustomContentPositioning(DORROVANVector2 positionPixels, DORROVANVector2 sizePixels)
    {
        // Mark as using custom positioning
        m_HasCustomContentPositioning = true;

        // Convert pixels back to mm
        m_CustomContentLeftMm = positionPixels.x / m_PixelsPerMm;
        m_CustomContentTopMm = positionPixels.y / m_PixelsPerMm;
        
        // A zero size vector means "move only": the previous width and height in mm are kept, so
        // callers can reposition without resizing.
        if (sizePixels != DORROVANVector2.Zero)
        {
            m_CustomContentWidthMm = sizePixels.x / m_PixelsPerMm;
            m_CustomContentHeightMm = sizePixels.y / m_PixelsPerMm;
        }
    }

    /// <summary>
    /// Clear custom content positioning, returning to default full-size content.
    /// </summary>
    public void ClearCustomContentPositioning()
    {
        // Width and height are reset to the block size, not the 100 mm field defaults, so a later
        // switch to custom positioning starts from full-block content.
        m_HasCustomContentPositioning = false;
        m_CustomContentLeftMm = 0f;
        m_CustomContentTopMm = 0f;
        m_CustomContentWidthMm = m_ElementData.Width.Value;
        m_CustomContentHeightMm = m_ElementData.Height.Value;
    }

    /// <summary>
    /// Get or set the block rotation in degrees (clockwise).
    /// </summary>
    public float BlockRotation
    {
        get => m_BlockRotation;
        set => m_BlockRotation = value;
    }

    /// <summary>
    /// Get or set the content rotation in degrees (clockwise).
    /// </summary>
    public float ContentRotation
    {
        get => m_ContentRotation;
        set => m_ContentRotation = value;
    }

    /// <summary>
    /// Get or set whether content is flipped horizontally.
    /// </summary>
    public bool IsContentFlippedHorizontal
    {
        get => m_ContentFlippedHorizontal;
        set => m_ContentFlippedHorizontal = value;
    }

    /// <summary>
    /// Get or set whether content is flipped vertically.
    /// </summary>
    public bool IsContentFlippedVertical
    {
        get => m_ContentFlippedVertical;
        set => m_ContentFlippedVertical = value;
    }

    /// <summary>
    /// Get or set custom fill color (always owned by CardBlockModel, not serialized to element data).
    /// </summary>
    public Nullable<BlockColor> CustomFillColor
    {
        get => m_CustomFillColor;
        set => m_CustomFillColor = value;
    }

    /// <summary>
    /// Get or set custom stroke (always owned by CardBlockModel, not serialized to element data).
    /// </summary>
    public Nullable<StrokeData> CustomStroke
    {
        get => m_CustomStroke;
        set => m_CustomStroke = value;
    }

    /// <summary>
    /// Get or set whether fill is none (transparent).
    /// </summary>
    public bool IsNoColorFill
    {
        get => m_IsNoColorFill;
        set => m_IsNoColorFill = value;
    }

    /// <summary>
    /// Get or set whether stroke is none (transparent).
    /// </summary>
    public bool IsNoColorStroke
    {
        get => m_IsNoColorStroke;
        set => m_IsNoColorStroke = value;
    }

    /// <summary>
    /// Get or set background image filename (not persisted to element data, for runtime use only).
    /// </summary>
    public string BackgroundImageFilename
    {
        get => m_BackgroundImageFilename;
        set => m_BackgroundImageFilename = value;
    }

    /// <summary>
    /// Get or set background image width percent (not persisted to element data, for runtime use only).
    /// </summary>
    public int BackgroundImageWidthPercent
    {
        get => m_BackgroundImageWidthPercent;
        set => m_BackgroundImageWidthPercent = value;
    }

    /// <summary>
    /// Get or set background image height percent (not persisted to element data, for runtime use only).
    /// </summary>
    public int BackgroundImageHeightPercent
    {
        get => m_BackgroundImageHeightPercent;
        set => m_BackgroundImageHeightPercent = value;
    }

    #endregion

    #region Element type cast accessors

    /// <summary>Returns the element data cast to <see cref="TextElementData"/>, or null.</summary>
    public TextElementData AsTextElementData => m_ElementData as TextElementData;

    /// <summary>Returns the element data cast to <see cref="ImageElementData"/>, or null.</summary>
    public ImageElementData AsImageElementData => m_ElementData as ImageElementData;

    /// <summary>Returns the element data cast to <see cref="SymbolElementData"/>, or null.</summary>
    public SymbolElementData AsSymbolElementData => m_ElementData as SymbolElementData;

    /// <summary>Returns the element data cast to <see cref="NumberElementData"/>, or null.</summary>
    public NumberElementData AsNumberElementData => m_ElementData as NumberElementData;

    /// <summary>Returns the element data cast to <see cref="DORROVAN.Shared.Data.ITextualElementData"/>, or null.</summary>
    public DORROVAN.Shared.Data.ITextualElementData AsTextualData => m_ElementData as DORROVAN.Shared.Data.ITextualElementData;

    /// <summary>Returns true if this block is an Image or Symbol type (both participate in content picking/transforms).</summary>
    public bool IsImageOrSymbolBlock()
    {
        // Image and symbol both return true here, while text does not, even though text also
        // serializes content positioning.
        return m_ElementData.BlockType == BlockType.Image
            || m_ElementData.BlockType == BlockType.Symbol;
    }

    #endregion

    #region Serialize Methods

    /// <summary>
    /// Serialize content positioning properties to element data using type-safe methods.
    /// </summary>
    public void SerializeContentPositioning()
    {
        // Use type-safe casting to access strongly-connected fields directly
        ImageElementData imageData = m_ElementData as ImageElementData;
        if (imageData != null)
        {
            SerializeContentPositioningForImage(imageData);
            return;
        }

        TextElementData textData = m_ElementData as TextElementData;
        if (textData != null)
        {
            SerializeContentPositioningForText(textData);
            return;
        }

        SymbolElementData symbolData = m_ElementData as SymbolElementData;
        if (symbolData != null)
        {
            SerializeContentPositioningForSymbol(symbolData);
        }
    }

    /// <summary>
    /// Serialize content positioning properties for image block.
    /// Writes both mm (UI representation) and pixels (runtime representation).
    /// </summary>
    private void SerializeContentPositioningForImage(ImageElementData imageData)
    {
        // Rotation and flips are written in every case, whether or not custom positioning is on.
        imageData.ContentRotationDegrees = m_ContentRotation;
        imageData.ContentFlippedHorizontal = m_ContentFlippedHorizontal;
        imageData.ContentFlippedVertical = m_ContentFlippedVertical;

        if (m_HasCustomContentPositioning)
        {
            // Custom positioning is active - write mm fields (UI representation)
            imageData.UseCustomContentPositioning = true;
            imageData.ContentLeftMm = m_CustomContentLeftMm;
            imageData.ContentTopMm = m_CustomContentTopMm;
            imageData.ContentWidthMm = m_CustomContentWidthMm;
            imageData.ContentHeightMm = m_CustomContentHeightMm;
            
            // Also write pixel fields (runtime representation) for API/application compatibility
            // These are absolute pixel values calculated from mm using PixelsPerMm
            float leftPixels = m_CustomContentLeftMm * m_PixelsPerMm;
            float topPixels = m_CustomContentTopMm * m_PixelsPerMm;
            float widthPixels = m_CustomContentWidthMm * m_PixelsPerMm;
            float heightPixels = m_CustomContentHeightMm * m_PixelsPerMm;
            
            imageData.UseAbsoluteContentPositioning = true;
            imageData.ContentLeftPixels = leftPixels;
            imageData.ContentTopPixels = topPixels;
            imageData.ContentWidthPixels = widthPixels;
            imageData.ContentHeightPixels = heightPixels;
        }
        else
        {
            // Mm, percent and pixel fields are all reset to full-block values, so a later read
            // cannot pick up stale custom data in any unit.
            imageData.UseCustomContentPositioning = false;
            imageData.ContentLeftMm = 0f;
            imageData.ContentTopMm = 0f;
            imageData.ContentWidthMm = m_ElementData.Width.Value;
            imageData.ContentHeightMm = m_ElementData.Height.Value;
            
            // When not using custom positioning, use full block size
            imageData.UseAbsoluteContentPositioning = false;
            imageData.ContentLeftPercent = 0f;
            imageData.ContentTopPercent = 0f;
            imageData.ContentWidthPercent = 100f;
            imageData.ContentHeightPercent = 100f;
            imageData.ContentLeftPixels = 0f;
            imageData.ContentTopPixels = 0f;
            imageData.ContentWidthPixels = m_ElementData.Width.Value * m_PixelsPerMm;
            imageData.ContentHeightPixels = m_ElementData.Height.Value * m_PixelsPerMm;
        }
    }

    /// <summary>
    /// Serialize content positioning properties for text block.
    /// Text blocks typically use mm-based positioning following the block's top-left corner.
    /// </summary>
    private void SerializeContentPositioningForText(TextElementData textData)
    {
        textData.ContentRotationDegrees = m_ContentRotation;
        textData.ContentFlippedHorizontal = m_ContentFlippedHorizontal;
        textData.ContentFlippedVertical = m_ContentFlippedVertical;

        if (m_HasCustomContentPositioning)
        {
            // Custom positioning is active - write text element strongly-connected fields
            textData.UseCustomContentPositioning = true;
            textData.ContentLeftMm = m_CustomContentLeftMm;
            textData.ContentTopMm = m_CustomContentTopMm;
            textData.ContentWidthMm = m_CustomContentWidthMm;
            textData.ContentHeightMm = m_CustomContentHeightMm;
            
            // Also set UseAbsoluteContentPositioning for compatibility
            textData.UseAbsoluteContentPositioning = true;
        }
        else
        {
            textData.UseCustomContentPositioning = false;
            textData.ContentLeftMm = 0f;
            textData.ContentTopMm = 0f;
            textData.ContentWidthMm = m_ElementData.Width.Value;
            textData.ContentHeightMm = m_ElementData.Height.Value;
            
            // When not using custom positioning, use full block size
            textData.UseAbsoluteContentPositioning = false;
            textData.ContentLeftPercent = 0f;
            textData.ContentTopPercent = 0f;
            textData.ContentWidthPercent = 100f;
            textData.ContentHeightPercent = 100f;
        }
    }

    /// <summary>
    /// Serialize content positioning properties for symbol block.
    /// Writes both mm (UI representation) and pixels (runtime representation).
    /// </summary>
    private void SerializeContentPositioningForSymbol(SymbolElementData symbolData)
    {
        symbolData.ContentRotationDegrees = m_ContentRotation;
        symbolData.ContentFlippedHorizontal = m_ContentFlippedHorizontal;
        symbolData.ContentFlippedVertical = m_ContentFlippedVertical;

        if (m_HasCustomContentPositioning)
        {
            // Custom positioning is active - write mm fields (UI representation)
            symbolData.UseCustomContentPositioning = true;
            symbolData.ContentLeftMm = m_CustomContentLeftMm;
            symbolData.ContentTopMm = m_CustomContentTopMm;
            symbolData.ContentWidthMm = m_CustomContentWidthMm;
            symbolData.ContentHeightMm = m_CustomContentHeightMm;
            
            // Also write pixel fields (runtime representation) for API/application compatibility
            float leftPixels = m_CustomContentLeftMm * m_PixelsPerMm;
            float topPixels = m_CustomContentTopMm * m_PixelsPerMm;
            float widthPixels = m_CustomContentWidthMm * m_PixelsPerMm;
            float heightPixels = m_CustomContentHeightMm * m_PixelsPerMm;
            
            symbolData.UseAbsoluteContentPositioning = true;
            symbolData.ContentLeftPixels = leftPixels;
            symbolData.ContentTopPixels = topPixels;
            symbolData.ContentWidthPixels = widthPixels;
            symbolData.ContentHeightPixels = heightPixels;
        }
        else
        {
            // Guard: If the symbol already has persisted content positioning (in pixels or mm),
            // do NOT overwrite it with block-size defaults.
            //
            // Only write defaults if the symbol has NO existing positioning data at all
            // (first-time setup, no prior values in either unit).
            bool hasExistingPixelPositioning = symbolData.UseAbsoluteContentPositioning ||
                                                (symbolData.ContentWidthPixels > 0 && symbolData.ContentHeightPixels > 0);
            bool hasExistingMmPositioning = symbolData.UseCustomContentPositioning ||
                                             (symbolData.ContentWidthMm > 0 && symbolData.ContentHeightMm > 0);
            
            // The early return skips the defaults only. Rotation and flips were already written
            // above.
            if (hasExistingPixelPositioning || hasExistingMmPositioning)
            {
                // Symbol already has persisted content positioning values — preserve them,
                // but record that custom positioning is no longer active.
                symbolData.UseCustomContentPositioning = false;
                symbolData.UseAbsoluteContentPositioning = false;
                return;
            }
            
            // First-time setup: no prior content positioning data exists.
            // Write block-size defaults to ensure consistent initial state.
            symbolData.UseCustomContentPositioning = false;
            symbolData.ContentLeftMm = 0f;
            symbolData.ContentTopMm = 0f;
            symbolData.ContentWidthMm = m_ElementData.Width.Value;
            symbolData.ContentHeightMm = m_ElementData.Height.Value;
            
            // When not using custom positioning, use the block's full dimensions (in mm)
            symbolData.UseAbsoluteContentPositioning = false;
            symbolData.ContentLeftPercent = 0f;
            symbolData.ContentTopPercent = 0f;
            symbolData.ContentWidthPercent = 100f;
            symbolData.ContentHeightPercent = 100f;
        }
    }

    /// <summary>
    /// Serialize block rotation to element data.
    /// </summary>
    public void SerializeBlockRotation()
    {
        // The constructor rejects null, so this check always passes; it is kept the same as
        // DeserializeBlockRotation.
        if (m_ElementData != null)
        {
            m_ElementData.RotationDegrees = m_BlockRotation;
        }
    }

    /// <summary>
    /// Serialize fill color and stroke to element data for persistence.
    /// Only persists if custom fill/stroke is explicitly set (not null).
    /// </summary>
    public void SerializeFillColorAndStroke()
    {
        // Persist fill color if custom color is set
        if (m_CustomFillColor != null)
        {
            m_ElementData.HasCustomFillColor = true;
            m_ElementData.CustomFillColor = m_CustomFillColor.Value;
        }
        else
        {
            m_ElementData.HasCustomFillColor = false;
            m_ElementData.CustomFillColor = BlockColor.FromColor(DORROVANColor.White);
        }

        // Persist No Color flags
        m_ElementData.IsNoColorFill = m_IsNoColorFill;
        m_ElementData.IsNoColorStroke = m_IsNoColorStroke;

        // Persist stroke if custom stroke is set
        if (m_CustomStroke != null)
        {
            m_ElementData.HasCustomStroke = true;
            m_ElementData.CustomStroke = m_CustomStroke.Value;
        }
        else
        {
            m_ElementData.HasCustomStroke = false;
            m_ElementData.CustomStroke = StrokeData.Default;
        }
    }

    /// <summary>
    /// Get effective fill color. Returns custom color if set, otherwise default.
    /// </summary>
    public DORROVANColor GetEffectiveFillColor()
    {
        if (m_CustomFillColor.HasValue)
        {
            return m_CustomFillColor.Value.Color;
        }
        // Default light gray with transparency
        return new DORROVANColor(0.9f, 0.9f, 0.9f, 0.0f);
    }

    /// <summary>
    /// Get effective fill color as BlockColor (for serialization).
    /// </summary>
    public BlockColor GetEffectiveFillBlockColor()
    {
        if (m_CustomFillColor.HasValue)
        {
            return m_CustomFillColor.Value;
        }
        // Default light gray with transparency
        return BlockColor.FromColor(new DORROVANColor(0.9f, 0.9f, 0.9f, 0.0f));
    }

    /// <summary>
    /// Get effective stroke. Returns custom stroke if set, otherwise a default StrokeData.
    /// </summary>
    public StrokeData GetEffectiveStroke()
    {
        if (m_CustomStroke.HasValue)
        {
            return m_CustomStroke.Value;
        }
        return StrokeData.Default;
    }

    /// <summary>
    /// Return stroke width in pixels. Scales the effective stroke width from virtual space (5 px/mm)
    /// to the model's pixel space using PixelsPerMm.
    /// </summary>
    public float GetDisplayStrokeWidthPx()
    {
        // Stroke width is stored at the 5 px/mm reference scale and multiplied by density / 5; at
        // 10 px/mm a 2 px stroke draws 4 px wide.
        return GetEffectiveStroke().width * (m_PixelsPerMm / kReferencePixelsPerMm);
    }

    #endregion

    #region Deserialize Methods

    /// <summary>
    /// Deserialize content positioning properties from element data using type-safe methods.
    /// </summary>
    public void DeserializeContentPositioning()
    {
        ImageElementData imageData = m_ElementData as ImageElementData;
        if (imageData != null)
        {
            DeserializeContentPositioningForImage(imageData);
            return;
        }

        TextElementData textData = m_ElementData as TextElementData;
        if (textData != null)
        {
            DeserializeContentPositioningForText(textData);
            return;
        }

        SymbolElementData symbolData = m_ElementData as SymbolElementData;
        if (symbolData != null)
        {
            DeserializeContentPositioningForSymbol(symbolData);
        }
    }

    /// <summary>
    /// Deserialize content positioning properties for image block.
    /// Reads from mm fields (UI representation) and marks custom positioning as active.
    /// </summary>
    private void DeserializeContentPositioningForImage(ImageElementData imageData)
    {
        // Load content positioning (prefer mm fields, fall back to pixels)
        if (imageData.UseCustomContentPositioning && imageData.ContentWidthMm > 0 && imageData.ContentHeightMm > 0)
        {
            // Custom positioning is active - read mm fields (UI representation)
            m_HasCustomContentPositioning = true;
            m_CustomContentLeftMm = imageData.ContentLeftMm;
            m_CustomContentTopMm = imageData.ContentTopMm;
            m_CustomContentWidthMm = imageData.ContentWidthMm;
            m_CustomContentHeightMm = imageData.ContentHeightMm;
        }
        else if (imageData.UseAbsoluteContentPositioning)
        {
            // Legacy absolute positioning (fall back to pixels if mm not available)
            // Prefer absolute pixels, fall back to percentages
            float validContentLeftPixels = imageData.ContentLeftPixels;
            float validContentTopPixels = imageData.ContentTopPixels;
            float validContentWidthPixels = imageData.ContentWidthPixels;
            float validContentHeightPixels = imageData.ContentHeightPixels;
            
            // A non-positive pixel width or height means the pixel fields are not usable, so
            // percentages of the current block size are used instead.
            if (validContentWidthPixels <= 0 || validContentHeightPixels <= 0)
            {
                // Fall back to percentages if pixels are invalid
                DORROVANVector2 blockSizePixels = GetBlockSizePixels();
                if (blockSizePixels.x <= 0 || blockSizePixels.y <= 0)
                {
                    // With a zero-sized block the percentages give nothing to scale against, so
                    // the method returns early. Custom positioning, rotation and flips are then
                    // left as they were before the call.
                    return; // Can't calculate virtual space position
                }
                // Percentages are converted to pixels and then to mm; a 40 mm block at 5 px/mm is
                // 200 px, so 25% gives 50 px and then 10 mm.
                validContentLeftPixels = (imageData.ContentLeftPercent / 100.0f) * blockSizePixels.x;
                validContentTopPixels = (imageData.ContentTopPercent / 100.0f) * blockSizePixels.y;
                validContentWidthPixels = (imageData.ContentWidthPercent / 100.0f) * blockSizePixels.x;
                validContentHeightPixels = (imageData.ContentHeightPercent / 100.0f) * blockSizePixels.y;
            }
            
            // Convert pixels back to mm
            m_HasCustomContentPositioning = true;
            m_CustomContentLeftMm = validContentLeftPixels / m_PixelsPerMm;
            m_CustomContentTopMm = validContentTopPixels / m_PixelsPerMm;
            m_CustomContentWidthMm = validContentWidthPixels / m_PixelsPerMm;
            m_CustomContentHeightMm = validContentHeightPixels / m_PixelsPerMm;
        }
        else
        {
            // No custom positioning
            m_HasCustomContentPositioning = false;
            // For images, set background image width/height percentages to initialize content size (legacy compatibility)
            if (imageData.ContentWidthPercent > 0 && imageData.ContentHeightPercent > 0)
            {
                // Image percentages are rounded to whole numbers because the background image
                // percents are ints; 33.6% becomes 34.
                m_BackgroundImageWidthPercent = (int)Math.Round(imageData.ContentWidthPercent);
                m_BackgroundImageHeightPercent = (int)Math.Round(imageData.ContentHeightPercent);
            }
        }

        m_ContentRotation = imageData.ContentRotationDegrees;
        m_ContentFlippedHorizontal = imageData.ContentFlippedHorizontal;
        m_ContentFlippedVertical = imageData.ContentFlippedVertical;
    }

    /// <summary>
    /// Deserialize content positioning properties for text block.
    /// Text blocks use mm fields (UI representation) when UseCustomContentPositioning is true.
    /// </summary>
    private void DeserializeContentPositioningForText(TextElementData textData)
    {
        // Load content positioning (prefer mm fields, fall back to percentages)
        if (textData.UseCustomContentPositioning && textData.ContentWidthMm > 0 && textData.ContentHeightMm > 0)
        {
            // Custom positioning is active - read text element strongly-connected fields
            m_HasCustomContentPositioning = true;
            m_CustomContentLeftMm = textData.ContentLeftMm;
            m_CustomContentTopMm = textData.ContentTopMm;
            m_CustomContentWidthMm = textData.ContentWidthMm;
            m_CustomContentHeightMm = textData.ContentHeightMm;
        }
        else if (textData.UseAbsoluteContentPositioning)
        {
            // Fall back to percentages if mm not available
            DORROVANVector2 blockSizePixels = GetBlockSizePixels();
            if (blockSizePixels.x <= 0 || blockSizePixels.y <= 0)
            {
                // As with images, this early return skips loading rotation and flips as well.
                return; // Can't calculate virtual space position
            }
            float contentLeftPixels = (textData.ContentLeftPercent / 100.0f) * blockSizePixels.x;
            float contentTopPixels = (textData.ContentTopPercent / 100.0f) * blockSizePixels.y;
            float contentWidthPixels = (textData.ContentWidthPercent / 100.0f) * blockSizePixels.x;
            float contentHeightPixels = (textData.ContentHeightPercent / 100.0f) * blockSizePixels.y;
            
            // Convert pixels back to mm
            m_HasCustomContentPositioning = true;
            m_CustomContentLeftMm = contentLeftPixels / m_PixelsPerMm;
            m_CustomContentTopMm = contentTopPixels / m_PixelsPerMm;
            m_CustomContentWidthMm = contentWidthPixels / m_PixelsPerMm;
            m_CustomContentHeightMm = contentHeightPixels / m_PixelsPerMm;
        }
        else
        {
            m_HasCustomContentPositioning = false;
        }

        m_ContentRotation = textData.ContentRotationDegrees;
        m_ContentFlippedHorizontal = textData.ContentFlippedHorizontal;
        m_ContentFlippedVertical = textData.ContentFlippedVertical;
    }

    /// <summary>
    /// Deserialize content positioning properties for symbol block.
    /// Reads from mm fields (UI representation) and marks custom positioning as active.
    /// </summary>
    private void DeserializeContentPositioningForSymbol(SymbolElementData symbolData)
    {
        // Load content positioning (prefer mm fields, fall back to pixels)
        if (symbolData.UseCustomContentPositioning && symbolData.ContentWidthMm > 0 && symbolData.ContentHeightMm > 0)
        {
            // Custom positioning is active - read mm fields (UI representation)
            m_HasCustomContentPositioning = true;
            m_CustomContentLeftMm = symbolData.ContentLeftMm;
            m_CustomContentTopMm = symbolData.ContentTopMm;
            m_CustomContentWidthMm = symbolData.ContentWidthMm;
            m_CustomContentHeightMm = symbolData.ContentHeightMm;
        }
        else if (symbolData.UseAbsoluteContentPositioning)
        {
            // Legacy absolute positioning (fall back to pixels if mm not available)
            // Prefer absolute pixels, fall back to percentages
            DORROVANVector2 blockSizePixels = GetBlockSizePixels();
            // The block size is read before the branch but used only in the percent fallback.
            float validContentLeftPixels, validContentTopPixels, validContentWidthPixels, validContentHeightPixels;
            
            if (symbolData.ContentWidthPixels > 0 && symbolData.ContentHeightPixels > 0)
            {
                // Use absolute pixel values directly
                validContentLeftPixels = symbolData.ContentLeftPixels;
                validContentTopPixels = symbolData.ContentTopPixels;
                validContentWidthPixels = symbolData.ContentWidthPixels;
                validContentHeightPixels = symbolData.ContentHeightPixels;
            }
            else
            {
                // Fall back to percentages if pixels are invalid
                if (blockSizePixels.x <= 0 || blockSizePixels.y <= 0)
                {
                    return; // Can't calculate virtual space position
                }
                validContentLeftPixels = (symbolData.ContentLeftPercent / 100.0f) * blockSizePixels.x;
                validContentTopPixels = (symbolData.ContentTopPercent / 100.0f) * blockSizePixels.y;
                validContentWidthPixels = (symbolData.ContentWidthPercent / 100.0f) * blockSizePixels.x;
                validContentHeightPixels = (symbolData.ContentHeightPercent / 100.0f) * blockSizePixels.y;
            }
            
            // Convert pixels back to mm
            m_HasCustomContentPositioning = true;
            m_CustomContentLeftMm = validContentLeftPixels / m_PixelsPerMm;
            m_CustomContentTopMm = validContentTopPixels / m_PixelsPerMm;
            m_CustomContentWidthMm = validContentWidthPixels / m_PixelsPerMm;
            m_CustomContentHeightMm = validContentHeightPixels / m_PixelsPerMm;
        }
        else
        {
            m_HasCustomContentPositioning = false;
        }

        m_ContentRotation = symbolData.ContentRotationDegrees;
        m_ContentFlippedHorizontal = symbolData.ContentFlippedHorizontal;
        m_ContentFlippedVertical = symbolData.ContentFlippedVertical;
    }

    /// <summary>
    /// Deserialize block rotation from element data.
    /// </summary>
    public void DeserializeBlockRotation()
    {
        if (m_ElementData != null)
        {
            // Rotation is read only here, not by DeserializeContentPositioning; callers need both
            // calls to restore the full state.
            m_BlockRotation = m_ElementData.RotationDegrees;
        }
    }

    /// <summary>
    /// Deserialize fill color and stroke from element data.
    /// </summary>
    public void DeserializeFillColorAndStroke()
    {
        // Load fill color
        if (m_ElementData.HasCustomFillColor)
        {
            // Colors are restored only when their Has flag is set, so the placeholder white fill
            // or default stroke written at save becomes null again.
            m_CustomFillColor = m_ElementData.CustomFillColor;
        }
        else
        {
            m_CustomFillColor = null;
        }
        
        // Load No Color flags
        m_IsNoColorFill = m_ElementData.IsNoColorFill;
        m_IsNoColorStroke = m_ElementData.IsNoColorStroke;

        // Load stroke if custom stroke is set
        if (m_ElementData.HasCustomStroke)
        {
            m_CustomStroke = m_ElementData.CustomStroke;
        }
        else
        {
            m_CustomStroke = null;
        }
    }

    #endregion
}
