using lanrovel.shared.CatalogsMgr.Models;
using System.Collections.Generic;
using System.Linq;
using static DORROVAN.Shared.Preferences.ProjectSortField;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Pure sort helpers for the projects list.
/// </summary>
public static class ProjectSortHelper
{
    /// <summary>
    /// Sorts <paramref name="projects"/> by the requested field
    /// and direction. Name sort is case-insensitive in BOTH
    /// directions — `Apple` and `apple` are treated as adjacent
    /// rows (tied), and the underlying sort algorithm preserves
    /// their original input order.
    ///
    /// Date sorts use <see cref="lanrovel.shared.CatalogsMgr.Models.CatalogEntry.CreatedAt"/> /
    /// <see cref="lanrovel.shared.CatalogsMgr.Models.CatalogEntry.LastModifiedAt"/>.
    /// </summary>
    public static List<GameProject> Sort(
        List<GameProject> projects,
        Preferences.ProjectSortField field,
        Preferences.ProjectSortDirection direction)
    {
        // A null list yields a new empty list rather than throwing, so callers can bind the result
        // directly.
        if (projects == null) return [];
        // An empty input is returned as the same instance, not a copy; on every other path the
        // caller gets a new list.
        if (projects.Count == 0) return projects;

        // OrderBy is stable, so ties (equal dates, or names differing only in case) keep their
        // input order in both directions.
        IEnumerable<GameProject> sorted = field switch
        {
            Name => direction == Preferences.ProjectSortDirection.Asc
                ? projects.OrderBy(p => p.Name ?? "", System.StringComparer.OrdinalIgnoreCase)
                : projects.OrderByDescending(p => p.Name ?? "", System.StringComparer.OrdinalIgnoreCase),

            CreatedDate => direction == Preferences.ProjectSortDirection.Asc
                ? projects.OrderBy(p => p.CreatedAt)
                : projects.OrderByDescending(p => p.CreatedAt),

            _ => // Date (default; covers Field.Date + any unknown value)
                direction == Preferences.ProjectSortDirection.Asc
                ? projects.OrderBy(p => p.LastModifiedAt)
                : projects.OrderByDescending(p => p.LastModifiedAt),
        };

        // Materialised here so the caller gets a list that does not re-run the sort on each
        // enumeration.
        return sorted.ToList();
    }

    /// <summary>
    /// Toggle a sort spec after a column-header click. Same
    /// column flips direction; new column click resets to the
    /// "natural" default (Date→Desc since users typically want
    /// newest first, Name→Asc since alphabetical is the natural
    /// order for names).
    /// </summary>
    public static (Preferences.ProjectSortField Field, Preferences.ProjectSortDirection Direction) Toggle(
        Preferences.ProjectSortField currentField,
        Preferences.ProjectSortDirection currentDirection,
        Preferences.ProjectSortField clickedField)
    {
        // Clicking the active column only flips direction; the field stays the same.
        if (currentField == clickedField)
        {
            // Anything that is not Asc flips to Asc, so an unexpected direction value still
            // toggles to a valid one.
            var newDir = currentDirection == Preferences.ProjectSortDirection.Asc
                ? Preferences.ProjectSortDirection.Desc
                : Preferences.ProjectSortDirection.Asc;
            return (clickedField, newDir);
        }
        // New column — use the field's natural default direction.
        var defaultDir = clickedField == Preferences.ProjectSortField.Name
            ? Preferences.ProjectSortDirection.Asc
            : Preferences.ProjectSortDirection.Desc;
        // Every field other than Name, including CreatedDate, starts descending.
        return (clickedField, defaultDir);
    }
}
