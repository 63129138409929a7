namespace DORROVAN.Shared.Data;

/// <summary>
/// Why a project reset was refused (ProjectResetPlan.Reason, ProjectResetResult.ReasonCode);
/// None on a plan without an error.
/// </summary>
public enum ProjectResetReason
{
    None,
    NoProject,
    ManifestUnavailable,
    AssetListUnavailable,
    KeepListInvalid,
    DuplicateKeepNames,
    AmbiguousPlayfieldName,
    UnmatchedPlayfields,
    MappedTwice,
    PlayfieldUnreadable,
    DeckUnreadable,
    KeywordsUnreadable,
    ResourcesUnreadable,
    ChangedSinceConfirmation
}
