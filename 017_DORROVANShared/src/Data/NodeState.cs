/*
 * Lists the load states of a node, from not loaded to expired.
 */
namespace DORROVAN.Shared.Data;

public enum NodeState
{
    NotLoaded,
    Loading,
    Loaded,
    Stale,
    Error,
    Expired
}
