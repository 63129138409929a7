namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Quad proxy of a <see cref="sDORROVAN_Component"/>: the on-screen area that receives cards.
/// <see cref="sDORROVAN_Component.Initialize"/> wires its back-references.
/// </summary>
public class sReceivingQuad
{
    public sDORROVAN_Component dorrovanComponent;

    public sCardReceiver cardReceiver;
}
