namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Describes a single side of a Universal Container card. SideId is an arbitrary
    /// caller-defined string; Exact values depend on what the caller passes (eg. prompt, reference etc).
    /// </summary>
    /// <param name="SideId">Caller-defined identifier for this side.</param>
    /// <param name="DisplayNameKey">Localisation key for the human-readable side name.</param>
    /// <param name="IconAsset">Asset path or name of the icon image for this side (optional).</param>
    public sealed record SideMetadata(string SideId, string DisplayNameKey, string IconAsset = "");
}
