namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Defines the valid catalog type identifiers for CatalogsMgr entries.
  /// </summary>
  public static class CatalogTypes
  {
    /// <summary>
    /// Values are stored and compared as keys elsewhere; changing one breaks lookups in
    /// CatalogBehaviour and CatalogPublicFiles.
    /// </summary>
    public const string GameEngines = "engines";
    public const string GameProjects = "projects";
    public const string CardTemplates = "cardtemplates";
    public const string ImageCollections = "imagecollections";
    public const string RulePlugins = "ruleplugins";
    public const string UserData = "userdata";
    public const string AppData = "appdata";
    public const string Widgets = "widgets";
    public const string GameCards = "gamecards";

    /// <summary>
    /// Validation list; a new catalog type must also be added here.
    /// </summary>
    public static readonly string[] All = new[] {
      GameEngines,
      GameProjects,
      CardTemplates,
      ImageCollections,
      RulePlugins,
      UserData,
      AppData,
      Widgets,
      GameCards
    };
  }

  /// <summary>
  /// Entry status constants for CatalogsMgr entries.
  /// </summary>
  public static class EntryStatuses
  {
    /// <summary>
    /// New catalog entries default to this status.
    /// </summary>
    public const string Created = "created";
    public const string Active = "active";
    public const string Deleted = "deleted";
    public const string Stashed = "stashed";
    /// <summary>
    /// Not in All, so validation against All rejects this value.
    /// </summary>
    public const string CreatedAndActive = "created+active";

    /// <summary>
    /// Array of all valid entry status values.
    /// </summary>
    public static readonly string[] All = new[] { Created, Active, Deleted, Stashed };
  }
}
