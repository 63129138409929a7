using DORROVAN.Shared.Scene;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// The primary DORROVAN component type used throughout the game engine.
/// Each instance corresponds to one element on the playfield — a landing
/// pad, a deck, a label, or a button — and holds the runtime state the
/// engine needs to drive it.
/// </summary>
public class sDORROVAN_Component
{
    /// <summary>Landing-pad-specific data; <c>null</c> when <see cref="IsLandingPad"/> is false.</summary>
    public sCard_LandingPad_Attributes  landingPad;

    /// <summary>
    /// Receive state of this component — tracks which cards are present.
    /// Its back-reference is wired by <see cref="Initialize"/>.
    /// </summary>
    public sCardReceiver                cardReceiver;

    /// <summary>
    /// Quad proxy of this component. <see cref="Initialize"/> wires it to this
    /// component and to <see cref="cardReceiver"/>.
    /// </summary>
    public sReceivingQuad               receivingQuad;

    /// <summary>Deck-specific data; <c>null</c> when <see cref="IsDeck"/> is false.</summary>
    public DeckManagerState             DeckManager;

    /// <summary>Label/button data; <c>null</c> when <see cref="IsLabel"/> and <see cref="IsButton"/> are both false.</summary>
    public LabelData                    labelData;
    /// <summary>
    /// Not set in this class; it stays null unless assigned from outside.
    /// </summary>
    public Dictionary<string, string>   gridDescriptorProps;

    /// <summary>
    /// Optional per-component logic block. When set, the mouse events of this
    /// DORROVAN component are forwarded to it. Null by default.
    /// </summary>
    public IPieceController pieceController;

    /// <summary>True once <see cref="Initialize"/> has been called on this component.</summary>
    public bool initialized;

    /// <summary>True when the component's quad may be resized.</summary>
    public bool canBeResized;

    /// <summary>True while the component is flagged as being in edit mode.</summary>
    public bool isInEditMode;

    /// <summary>True when the component may be dragged to a new position.</summary>
    public bool canBeRepositioned;

    /// <summary>
    /// Geometry and interaction data for the card-receiving quad rendered on screen.
    /// </summary>
    public sDORROVAN_Component_Pad           pad               = new();

    /// <summary>
    /// Identity GUID and type name of this component.
    /// </summary>
    public sDORROVAN_Component_Meta          meta              = new();

    /// <summary>Human-readable component name.</summary>
    public string componentName = "";

    /// <summary>True when this component is backed by a landing-pad game element.</summary>
    public bool IsLandingPad => landingPad != null;

    /// <summary>True when this component is backed by a deck game element.</summary>
    public bool IsDeck => DeckManager != null;

    /// <summary>True when this component is a non-interactive label. Mutually exclusive with <see cref="IsButton"/>.</summary>
    public bool IsLabel => labelData != null && !labelData.IsButton;

    /// <summary>True when this component is a clickable button. Mutually exclusive with <see cref="IsLabel"/>.</summary>
    public bool IsButton => labelData != null &&  labelData.IsButton;

    /// <summary>
    /// Leaves initialized false. Call Initialize after setting cardReceiver and receivingQuad to
    /// wire their back-references.
    /// </summary>
    public sDORROVAN_Component() { }

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    /// <summary>
    /// Wires the back-references on <see cref="cardReceiver"/> and
    /// <see cref="receivingQuad"/> to this component. Safe to call more than once.
    /// </summary>
    public void Initialize()
    {
        // Each part is wired only if present. Calling this again re-points the references to the
        // current receiver and quad.
        if (cardReceiver != null)
            cardReceiver.dorrovan_Component = this;
        if (receivingQuad != null)
        {
            receivingQuad.dorrovanComponent = this;
            // If cardReceiver is null, this clears the quad's receiver reference too.
            receivingQuad.cardReceiver = cardReceiver;
        }
        initialized = true;
    }

    public void SendClickEvent(String cardGuid, sCardReceiver receiver)
    {

    }
    public void ButtonClickEvent()
    {
        // With no pieceController assigned, every mouse event forwarder does nothing.
        pieceController?.Button_OnMouseClick(this);
    }
    /// <summary>
    /// Awaits the controller, so the caller sees when double-click handling finishes. With no
    /// controller, the task completes at once.
    /// </summary>
    public async Task Card_OnMouseDoubleClick(String cardGuid, sCardReceiver receiver)
    {
        if (pieceController != null)
            await pieceController.Card_OnMouseDoubleClick(cardGuid, receiver, this);
    }

    public void Card_OnMouseDown(String cardGuid, sCardReceiver receiver)
    {
        pieceController?.Card_OnMouseDown(cardGuid, receiver, this);
    }

    public void Card_OnMouseDrag(String cardGuid, sCardReceiver receiver)
    {
        pieceController?.Card_OnMouseDrag(cardGuid, receiver, this);
    }

    public void Card_OnMouseUp(String cardGuid, sCardReceiver receiver)
    {
        pieceController?.Card_OnMouseUp(cardGuid, receiver, this);
    }

    public void NewGame()
    {
        cardReceiver?.Clear();
    }

    public void CleanUp()
    {
        cardReceiver?.CleanUp();
    }

    public void SetEditMode(bool value)
    {
        isInEditMode = value;
    }

    public LabelData GetLabel()
    {
        return labelData;
    }

    public DeckManagerState GetDeckManager()
    {
        return DeckManager;
    }

    public override string ToString()
    {
        string guid = meta?.GuidString ?? "";
        // Slicing to Math.Min keeps GUIDs shorter than 8 characters, including empty ones, from
        // throwing.
        return $"[sDORROVAN_Component {meta?.nameType ?? "?"} \"{componentName}\" guid={guid[..Math.Min(8, guid.Length)]}...]";
    }
}
