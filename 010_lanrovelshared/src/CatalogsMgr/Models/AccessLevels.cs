namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Defines the hierarchical access levels for catalog entries.
  /// Higher values include all capabilities of lower levels.
  /// </summary>
  public static class AccessLevels
  {
    /// <summary>
    /// Order in All below defines rank: none &lt; ro &lt; rw &lt; adm. Comparisons use array index,
    /// so inserting a level shifts the ranking.
    /// </summary>
    public const string None = "none";
    public const string ReadOnly = "ro";
    public const string ReadWrite = "rw";
    public const string Admin = "adm";

    public static readonly string[] All = new[] { None, ReadOnly, ReadWrite, Admin };
  }
}
