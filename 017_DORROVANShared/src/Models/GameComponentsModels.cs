using System.Collections.Generic;

namespace DORROVAN.Shared.Models;

/// <summary>
/// One summary row in project Device→Contributions (Games page).
/// </summary>
public class GameComponentItem
{
    /// <summary>
    /// Strings default to empty rather than null, so binding never needs null checks.
    /// </summary>
    public GameComponentKind Kind { get; set; }
    public string AssetPath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string CatalogUid { get; set; } = "";
    public string BadgeText { get; set; } = "";
    public string BadgeClass { get; set; } = "";
    public string LastEditText { get; set; } = "";
    /// <summary>
    /// Defaults to true, so an item counts as ready unless it is explicitly marked otherwise.
    /// </summary>
    public bool IsReady { get; set; } = true;
}

/// <summary>
/// Presentation model for the contributions list on the Games page.
/// </summary>
public class GameComponentsModel
{
    public string ProjectUid { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public List<GameComponentItem> Components { get; set; } = new();
    public bool IsLoading { get; set; }
    public string? ErrorMessage { get; set; }
}
