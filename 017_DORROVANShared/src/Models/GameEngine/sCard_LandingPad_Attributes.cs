using DORROVAN.Shared.Data;
using DORROVAN.Shared.Scene;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// The engine's view of one landing pad, exported by <see cref="LandingPadElementData.ToAttributes"/>.
/// Lengths are in metres; rotations in degrees.
/// </summary>
[Serializable]
public class sCard_LandingPad_Attributes
{
    public int siteIndex;
    public int groupIndex;
    public int sequenceIndex;
    public int maximumNumberOfCards;

    public LandingPadBehaviorType behaviorType;
    public int pickMode;
    public bool singleCardMoves;
    public bool faceUpValue;
    public bool faceUpControlled;

    public Vec3 vectorBetweenCards;
    public Vec3 firstCardPosition;
    /// <summary>When true, <see cref="firstCardPosition"/> is relative to the pad, not the table.</summary>
    public bool firstCardPositionIsPadLocal;
    public float padRotationDegrees;
    public Vec3 cardsEulerRotation;
    public Vec3 defaultCardDimensions;
    public Vec3 padDimensions;
    public bool autoSizePad;
    public float edgeMargin;
    public int horizontalAlignment;
    public int verticalAlignment;
    public float cardScalePercent = 100f;

    // Hand
    public bool fanCards;
    public bool allowOverlap;
    public bool isPlayerHand;
    public float fanAnglePerCard;
    public float fanCenterAngle;
    public Vec2 fanPivotOffset;
    public float fanSpreadOffset;
    public bool isMovableControlled;
    public bool isMovableValue;

    // Heap / pot
    public float heapMaxOffset;
    public float heapMaxRotationDegrees;

    // Tableau
    public bool staircaseLayout;

    // Plugins
    public List<string> enabledPlugins;
    public Dictionary<string, Dictionary<string, string>> pluginConfigs;
}
