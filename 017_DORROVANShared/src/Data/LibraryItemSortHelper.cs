/*
 * Sorts mixed ILibraryItem lists for display and picks the next sort field and direction when a
 * column is clicked. Sort orders folders and non-folders separately by the same field and
 * direction, then puts folders first, so folders lead in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORROVAN.Shared.Preferences;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Client-side sort for any ILibraryItem collection (library items, folder contents, etc.).
    /// </summary>
    public static class LibraryItemSortHelper
    {
        // ──────────────────────────────────────────────────
        //  Sort
        // ──────────────────────────────────────────────────

        public static List<ILibraryItem> Sort(
            List<ILibraryItem> items,
            LibraryItemSortField field,
            ProjectSortDirection direction)
        {
            // A null input yields a new empty list and an empty input is returned as the same
            // instance. Any other input yields a new list and leaves the caller's list unchanged.
            if (items == null) return new List<ILibraryItem>();
            if (items.Count == 0) return items;

            var folders = items.Where(i => i.IsFolder);
            var items_ = items.Where(i => !i.IsFolder);
            var sortedFolders = SortGroup(folders, field, direction);
            items_ = SortGroup(items_, field, direction);
            return sortedFolders.Concat(items_).ToList();
        }

        // ──────────────────────────────────────────────────
        //  Helpers
        // ──────────────────────────────────────────────────

        private static IEnumerable<ILibraryItem> SortGroup(
            IEnumerable<ILibraryItem> group,
            LibraryItemSortField field,
            ProjectSortDirection direction)
        {
            // OrderBy is stable, so items with equal keys keep their input order. Any field value
            // not listed falls through to Name.
            switch (field)
            {
                // A null CreatedDate counts as DateTime.MinValue, so it sorts first in Asc and
                // last in Desc.
                case LibraryItemSortField.Date:
                    return direction == ProjectSortDirection.Desc
                        ? group.OrderByDescending(i => i.CreatedDate ?? DateTime.MinValue)
                        : group.OrderBy(i => i.CreatedDate ?? DateTime.MinValue);

                // Only LibraryItem has a Type, so folders get an empty string, tie, and end up
                // ordered by name. The name tie-break stays ascending even when Type is
                // descending.
                case LibraryItemSortField.Type:
                    return direction == ProjectSortDirection.Desc
                        ? group.OrderByDescending(i => (i as LibraryItem)?.Type ?? "", StringComparer.OrdinalIgnoreCase)
                              .ThenBy(i => i.Name ?? "", StringComparer.OrdinalIgnoreCase)
                        : group.OrderBy(i => (i as LibraryItem)?.Type ?? "", StringComparer.OrdinalIgnoreCase)
                              .ThenBy(i => i.Name ?? "", StringComparer.OrdinalIgnoreCase);

                case LibraryItemSortField.Name:
                default:
                    return direction == ProjectSortDirection.Desc
                        ? group.OrderByDescending(i => i.Name ?? "", StringComparer.OrdinalIgnoreCase)
                        : group.OrderBy(i => i.Name ?? "", StringComparer.OrdinalIgnoreCase);
            }
        }

        public static (LibraryItemSortField field, ProjectSortDirection direction) Toggle(
            LibraryItemSortField currentField,
            ProjectSortDirection currentDirection,
            LibraryItemSortField clickedField)
        {
            // Example: Name Asc with Name clicked returns Name Desc, and Name Desc with Date
            // clicked returns Date Desc.
            if (currentField == clickedField)
            {
                var newDirection = currentDirection == ProjectSortDirection.Asc
                    ? ProjectSortDirection.Desc
                    : ProjectSortDirection.Asc;
                return (clickedField, newDirection);
            }

            // Default direction for a fresh field: Date starts newest-first (Desc),
            // other fields start Asc.
            var defaultDirection = clickedField == LibraryItemSortField.Date
                ? ProjectSortDirection.Desc
                : ProjectSortDirection.Asc;
            return (clickedField, defaultDirection);
        }
    }
}
