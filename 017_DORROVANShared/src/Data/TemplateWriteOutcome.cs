namespace DORROVAN.Shared.Data;

/// <summary>
/// Result of a write to the component-templates catalog. Success is the same value as Done.
/// </summary>
public enum TemplateWriteOutcome
{
    Done,
    Success = Done,
    Failed,
    Busy,
    NoCatalog,
    NotAllowed
}
