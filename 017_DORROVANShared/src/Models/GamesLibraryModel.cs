using System.Collections.Generic;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Model for the Games Library page.
/// </summary>
public class GamesLibraryModel
{
    /// <summary>
    /// Starts empty rather than null, so the page can enumerate it before loading finishes.
    /// </summary>
    public List<GameProject> Projects { get; set; } = new();
    public GameProject? SelectedProject { get; set; }
    public bool IsLoading { get; set; }
    public string? ErrorMessage { get; set; }
}
