namespace DORROVAN.Shared.Data;

/// <summary>
/// Outcome of classifying a glossary value deep-delete against every referring
/// asset envelope (see GlossaryValueReferralUpdater.ClassifyForDelete). Ordered
/// least-information-risk first: Allowed needs every catalog artifact present,
/// BlockedInUse names the referrers, BlockedUnknownUsage cannot name them.
/// </summary>
public enum GlossaryDeleteVerdict
{
    /// <summary>
    /// Ordered from least to most risk, so a larger value is the stricter verdict.
    /// </summary>
    Allowed,
    BlockedInUse,
    BlockedUnknownUsage
}
