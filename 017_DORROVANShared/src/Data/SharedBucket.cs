namespace DORROVAN.Shared.Data;

/// <summary>
/// Where a project someone else owns shows for a viewer (ProjectCategoryHelper.ClassifySharedBucket).
/// </summary>
public enum SharedBucket
{
    Public,
    SharedWithMe,
    Other
}
