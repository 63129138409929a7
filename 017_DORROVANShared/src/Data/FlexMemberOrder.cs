namespace DORROVAN.Shared.Data;

public enum FlexMemberOrder
{
    /// <summary>
    /// LayerOrder is 0 and is what an unset FlexMemberOrder holds.
    /// </summary>
    LayerOrder,
    ReverseLayerOrder,
}
