namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Per-component logic block that a <see cref="sDORROVAN_Component"/> forwards its mouse
/// events to. The host supplies it.
/// </summary>
public interface IPieceController
{
    void Button_OnMouseClick(sDORROVAN_Component component);

    Task Card_OnMouseDoubleClick(string cardGuid, sCardReceiver receiver, sDORROVAN_Component component);

    void Card_OnMouseDown(string cardGuid, sCardReceiver receiver, sDORROVAN_Component component);

    void Card_OnMouseDrag(string cardGuid, sCardReceiver receiver, sDORROVAN_Component component);

    void Card_OnMouseUp(string cardGuid, sCardReceiver receiver, sDORROVAN_Component component);
}
