namespace lanrovel.shared.CatalogsMgr.Models
{

  /// <summary>
  /// Result from retrieving snapshot information including versions and snapshot metadata.
  /// </summary>
  public class CatalogSnapshotInfo
  {
    /// <summary>
    /// Entry version the snapshot was taken at, with its creation time.
    /// </summary>
    public int Version { get; set; }
    public long CreatedAt { get; set; }
    public string SnapshotName { get; set; } = "";
    public string Comments { get; set; } = "";
  }

}
