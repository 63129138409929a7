/// <summary>
/// How a block's parent-child relationships are handled when the block is deleted.
/// DeleteWithChildren: recursively delete the entire subtree (default).
/// OrphanChildren: reparent direct children to the deleted block's parent.
/// </summary>
public enum BlockDeletionMode
{
    /// <summary>
    /// DeleteWithChildren is 0, so it is the default.
    /// </summary>
    DeleteWithChildren,
    OrphanChildren
}
