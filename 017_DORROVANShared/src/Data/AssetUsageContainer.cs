namespace DORROVAN.Shared.Data;

/// <summary>
/// Containers that can own typed asset usages.
/// Keep names stable because they are persisted in referral indexes.
/// </summary>
public enum AssetUsageContainer
{
    /// <summary>
    /// Names are persisted in referral indexes, so renaming a member breaks stored data.
    /// </summary>
    Keywords,
    CardTemplate,
    Playfield,
    Deck
}
