/*
 * Holds the layout data that component definitions are built from. VectorSettings collects default
 * offsets, rotations and card sizes for foundation, free-cell and tableau stacks; each new
 * instance starts from the constants declared in it. UILayoutProperties is a center point and size
 * with a background flag. UILayoutPropertiesForCardHolders describes how cards sit in a holder
 * (step between cards, rotation, first position, alignment), fan-out settings, and whether face-up
 * state and movability are forced, with one constructor taking defaults and one copying another
 * instance.
 */
using lanrovel.plugins.models;

namespace DORROVAN.Core.Component;

internal class VectorSettings
{
    public REngVector3 LabelDefault { get; set; } = new() { x = 0.0f, y = 0f, z = 0.00f }; //the default set by game engine is 0, 0, 0

    public const float ZERO_ROTATION = 0.0f;
    public const float ZERO_TRANSLATION = 0.0f;
    /// <summary>
    /// 180 degrees about y is shared by all three rotations below; the tableau adds a 5 degree tilt
    /// about x.
    /// </summary>
    public const float Y_FACEUP = 180.0f;
    public const float X_ANGLEUP = 5.0f;
    public const float Z_FLAT = 0.0f;
    public const float Z_VERTICAL_TRANSLATION = -0.001f; //basic z for foundation
    /// <summary>
    /// The z step here is 3.5 times the foundation step: -0.0035 / -0.001 = 3.5.
    /// </summary>
    public const float Z_POPUP = -0.0035f; //for freecells
    /// <summary>
    /// Used as the y step for both tableau spacings, so each card sits 0.02 lower than the one
    /// before.
    /// </summary>
    public const float Y_STACK_OFFSET = -0.02f;
    /// <summary>
    /// MaxCardsInStack starts from this but, being settable, can differ per instance.
    /// </summary>
    public const int MAX_CARDS_IN_STACK = 19;
    /// <summary>
    /// All these properties have public setters, so the values here are only what a new instance
    /// starts with.
    /// </summary>
    public REngVector3 FoundationRotation { get; set; } = new() { x = ZERO_ROTATION, y = Y_FACEUP, z = ZERO_ROTATION };
    public REngVector3 FreeCellRotation { get; set; } = new() { x = ZERO_ROTATION, y = Y_FACEUP, z = ZERO_ROTATION };
    public REngVector3 TableauRotation { get; set; } = new() { x = X_ANGLEUP, y = Y_FACEUP, z = ZERO_ROTATION };
    public REngVector3 FoundationCardSpacing { get; set; } = new() { x = ZERO_TRANSLATION, y = ZERO_TRANSLATION, z = Z_VERTICAL_TRANSLATION };
    public REngVector3 FreeCellCardSpacing { get; set; } = new() { x = ZERO_TRANSLATION, y = ZERO_TRANSLATION, z = Z_POPUP };
    public REngVector3 TableauCardSpacing { get; set; } = new() { x = ZERO_TRANSLATION, y = Y_STACK_OFFSET, z = ZERO_TRANSLATION };
    public REngVector3 TableauFirstCardPosition { get; set; } = new() { x = 0f, y = 0f, z = 0f };
    /// <summary>
    /// Same y step as TableauCardSpacing plus 0.04 on x, so each card also shifts sideways.
    /// </summary>
    public REngVector3 TableauCardSpacingHorizontal { get; set; } = new() { x = 0.04f, y = Y_STACK_OFFSET, z = ZERO_TRANSLATION };
    public int MaxCardsInStack { get; set; } = MAX_CARDS_IN_STACK;
    /// <summary>
    /// x and y equal the card width and height defaults in UIComponentDefinition; z is the per-card
    /// thickness.
    /// </summary>
    public REngVector3 DefaultCardDimensions { get; set; } = new() { x = 0.066f, y = 0.09f, z = 0.00034615383f };
}

/// <summary>
/// Plain data with no checks; width and height are stored as given and ShowBackground is true
/// unless passed false.
/// </summary>
internal class UILayoutProperties
{
    public float CenterX { get; set; }
    public float CenterY { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public bool ShowBackground { get; set; }

    public UILayoutProperties(float centerX, float centerY, float width, float height, bool showBackground = true)
    {
        CenterX = centerX;
        CenterY = centerY;
        Width = width;
        Height = height;
        ShowBackground = showBackground;
    }
}

internal class UILayoutPropertiesForCardHolders
{
    public REngVector3 VectorBetweenCards { get; set; }
    public REngVector3 CardsEulerRotation { get; set; }
    public REngVector3 FirstCardPosition { get; set; }
    public REngVector3 DefaultCardDimensions { get; set; }
    /// <summary>
    /// Horizontal alignment: Left, Center, Right. These map to constants for clarity and type safety.
    /// </summary>
    public int HorizontalAlignment { get; set; }
    /// <summary>
    /// Vertical alignment: Top, Center, Bottom. These map to constants for clarity and type safety.
    /// </summary>
    public int VerticalAlignment { get; set; }
    /// <summary>
    /// Lowercase name is kept as is; both constructors assign it under this name.
    /// </summary>
    public bool singleCardMoves { get; set; }
    public int BehaviorType { get; set; }
    public bool IsPlayerHand { get; set; }
    
    // Arc/Fan display properties
    public bool FanCards { get; set; }
    /// <summary>
    /// True unless the caller passes false to the main constructor.
    /// </summary>
    public bool AllowOverlap { get; set; }
    public float FanAnglePerCard { get; set; }
    public float FanCenterAngle { get; set; }
    public REngVector3 FanPivotOffset { get; set; }
    
    // Visibility control
    public bool FaceUpControlled { get; set; }
    /// <summary>
    /// Stored next to FaceUpControlled; the main constructor defaults the pair to false and true.
    /// </summary>
    public bool FaceUpValue { get; set; }
    
    // Draggability control
    public bool IsMovableControlled { get; set; }
    /// <summary>
    /// Stored next to IsMovableControlled; the main constructor defaults the pair to false and
    /// true.
    /// </summary>
    public bool IsMovableValue { get; set; }

    /// <summary>
    /// Copies every property one by one, so a property added to this class must also be added here
    /// or copies will carry its default.
    /// </summary>
    public UILayoutPropertiesForCardHolders(UILayoutPropertiesForCardHolders other)
    {
        VectorBetweenCards = other.VectorBetweenCards;
        CardsEulerRotation = other.CardsEulerRotation;
        FirstCardPosition = other.FirstCardPosition;
        DefaultCardDimensions = other.DefaultCardDimensions;

        HorizontalAlignment = other.HorizontalAlignment;
        VerticalAlignment = other.VerticalAlignment;
        singleCardMoves = other.singleCardMoves;
        BehaviorType = other.BehaviorType;
        IsPlayerHand = other.IsPlayerHand;
        
        // Fan/Arc properties
        FanCards = other.FanCards;
        AllowOverlap = other.AllowOverlap;
        FanAnglePerCard = other.FanAnglePerCard;
        FanCenterAngle = other.FanCenterAngle;
        FanPivotOffset = other.FanPivotOffset;
        
        // Visibility control
        FaceUpControlled = other.FaceUpControlled;
        FaceUpValue = other.FaceUpValue;
        
        // Draggability control
        IsMovableControlled = other.IsMovableControlled;
        IsMovableValue = other.IsMovableValue;
    }

    /// <summary>
    /// Only the spacing, rotation and card size are required; fan defaults are 5 per card around
    /// 90, which DefaultLandingPad overrides with 0.
    /// </summary>
    public UILayoutPropertiesForCardHolders(REngVector3 vectorBetweenCards, REngVector3 cardsEulerRotation, REngVector3 defaultCardDimensions,
        int horizontalAlignment = 0, int verticalAlignment = 0,
        REngVector3 firstCardPosition = default, bool singleCardMoves = false, int behaviorType = 0, 
        bool isPlayerHand = false, bool fanCards = false, bool allowOverlap = true,
        float fanAnglePerCard = 5.0f, float fanCenterAngle = 90.0f, REngVector3 fanPivotOffset = default,
        bool faceUpControlled = false, bool faceUpValue = true,
        bool isMovableControlled = false, bool isMovableValue = true)
    {
        VectorBetweenCards = vectorBetweenCards;
        CardsEulerRotation = cardsEulerRotation;
        DefaultCardDimensions = defaultCardDimensions;
        HorizontalAlignment = horizontalAlignment;
        VerticalAlignment = verticalAlignment;
        // A value equal to the type's default is replaced by REngVector3.Zero, letting callers
        // omit this argument; FanPivotOffset below is handled the same way.
        FirstCardPosition = firstCardPosition.Equals(default(REngVector3)) ? REngVector3.Zero : firstCardPosition;
        this.singleCardMoves = singleCardMoves;
        BehaviorType = behaviorType;
        IsPlayerHand = isPlayerHand;
        
        // Fan/Arc properties
        FanCards = fanCards;
        AllowOverlap = allowOverlap;
        FanAnglePerCard = fanAnglePerCard;
        FanCenterAngle = fanCenterAngle;
        FanPivotOffset = fanPivotOffset.Equals(default(REngVector3)) ? REngVector3.Zero : fanPivotOffset;
        
        // Visibility control
        FaceUpControlled = faceUpControlled;
        FaceUpValue = faceUpValue;
        
        // Draggability control
        IsMovableControlled = isMovableControlled;
        IsMovableValue = isMovableValue;
    }
}
