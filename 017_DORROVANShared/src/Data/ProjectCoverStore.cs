namespace DORROVAN.Shared.Data;

/// <summary>Which bytes a project cover is stored as (<see cref="ProjectCoverRules.DecideStore"/>).</summary>
public enum ProjectCoverStore
{
    AsIs,
    Rerendered,
    Unreadable
}
