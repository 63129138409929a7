using DORROVAN.Shared.Scene;
using DORROVAN.Shared.Scene.Logic;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Cross-platform unified game component holding data-level references.
/// MonoBehaviour cross-refs (CardReceiverLogic, LabelScript, etc.) are NOT stored here —
/// those live in client-side wrapper classes at the MonoBehaviour layer.
/// </summary>
public class GameComponent
{
    public string Guid { get; set; } = "";
    public string NameType { get; set; } = ""; // GameObject name: Card, Robo, Deck, LandingPad, etc.
    public string DisplayName { get; set; } = "";
    public ScenePadData Pad { get; set; } = new();

    // Component presence flags (nullable = not attached)
    public SceneLandingPadAttributes? LandingPadAttributes { get; set; }
    public CardReceiverLogic? CardReceiver { get; set; }
    public DeckManagerState? DeckManager { get; set; }
    public LabelData? Label { get; set; }

    public bool IsLandingPad => LandingPadAttributes != null;
    public bool IsDeck => DeckManager != null;
    /// <summary>
    /// A label marked as a button counts only as a button, so IsLabel and IsButton are never both
    /// true.
    /// </summary>
    public bool IsLabel => Label != null && !Label.IsButton;
    public bool IsButton => Label != null && Label.IsButton;

    public GameComponent() { }

    public GameComponent(string guid, string nameType, string displayName, ScenePadData pad)
    {
        Guid = guid;
        NameType = nameType;
        DisplayName = displayName;
        Pad = pad;
    }

    /// <summary>
    /// Shows at most the first 8 characters of the id; a shorter or empty id prints in full.
    /// </summary>
    public override string ToString() => $"[GameComponent {NameType} \"{DisplayName}\" guid={Guid.Substring(0, Math.Min(8, Guid.Length))}…]";
}
