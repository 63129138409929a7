using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// A named color folder inside a <see cref="ColorManagerData"/> instance.
    /// Each folder hosts its own ordered list of <see cref="ColorEntry"/> items.
    /// </summary>
    [Serializable]
    public class ColorFolder
    {
        /// <summary>Folder id, set to a new GUID on construction.</summary>
        public string Id { get; set; }

        public string Name { get; set; }
        public int Order { get; set; }

        public List<ColorEntry> Colors { get; set; } = new List<ColorEntry>();

        public ColorFolder()
        {
            // Every construction draws a fresh GUID, so ids stay unique only while deserialization
            // overwrites this value with the stored id.
            Id = Guid.NewGuid().ToString();
            Name = "New Folder";
        }

        public ColorFolder(string name)
        {
            Id = Guid.NewGuid().ToString();
            // A null name falls back to the same label the parameterless constructor uses.
            Name = name ?? "New Folder";
        }

        /// <summary>
        /// Convenience helper for adding a color to this folder. Returns the new entry
        /// for further mutation by the caller.
        /// </summary>
        public ColorEntry AddColor(DORROVANColor color, string name = "")
        {
            // Entries are appended, so folder display order is insertion order unless the caller
            // reorders Colors.
            var entry = new ColorEntry(color, name);
            Colors.Add(entry);
            return entry;
        }
    }

    /// <summary>
    /// Root container for project-based color library folders.
    /// <see cref="Folders"/> and <see cref="UnsortedColors"/> start as empty lists.
    /// </summary>
    [Serializable]
    public class ColorManagerData
    {
        // Current format version of ColorManagerData.
        public const int CurrentVersion = 1;

        /// <summary>Folder id that stands for unsorted colors.</summary>
        public const string UnsortedFolderId = "__unsorted__";

        public int Version { get; set; }
        public string ProjectId { get; set; }
        public List<ColorFolder> Folders { get; set; }
        public List<ColorEntry> UnsortedColors { get; set; }
        public string CreatedAt { get; set; }
        public string ModifiedAt { get; set; }

        public ColorManagerData()
        {
            Version = CurrentVersion;
            ProjectId = "";
            Folders = new List<ColorFolder>();
            UnsortedColors = new List<ColorEntry>();
            // Round-trip style UTC stamp with six fractional digits and a literal Z, so stamps
            // sort correctly as plain strings.
            CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            // Reuses the same string so a fresh instance reports created and modified as
            // identical.
            ModifiedAt = CreatedAt;
        }

        public ColorManagerData(string projectId)
        {
            Version = CurrentVersion;
            // Null project ids are stored as an empty string so ToString and comparisons never see
            // null.
            ProjectId = projectId ?? "";
            Folders = new List<ColorFolder>();
            UnsortedColors = new List<ColorEntry>();
            CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            ModifiedAt = CreatedAt;
        }

        /// <summary>Returns the folder with the supplied id or null if no folder matches.</summary>
        public ColorFolder GetFolderById(string folderId)
        {
            if (string.IsNullOrEmpty(folderId))
                return null;
            // Folders may be null after deserializing incomplete data; the null-conditional
            // returns null instead of throwing.
            return Folders?.Find(f => f.Id == folderId);
        }

        /// <summary>
        /// Searches folders AND unsorted colors for a color entry with the given id.
        /// Returns the entry or null if no entry matches.
        /// </summary>
        public ColorEntry FindColorEntryById(string colorEntryId)
        {
            if (string.IsNullOrEmpty(colorEntryId))
                return null;

            // Unsorted colors are searched first, so if an id were duplicated the unsorted entry
            // wins over any folder entry.
            if (UnsortedColors != null)
            {
                foreach (var entry in UnsortedColors)
                {
                    if (entry != null && entry.Id == colorEntryId)
                        return entry;
                }
            }

            if (Folders != null)
            {
                foreach (var folder in Folders)
                {
                    // Null folders or folders with a null Colors list are skipped rather than
                    // failing the whole lookup.
                    if (folder?.Colors == null) continue;
                    foreach (var entry in folder.Colors)
                    {
                        if (entry != null && entry.Id == colorEntryId)
                            return entry;
                    }
                }
            }

            return null;
        }

        /// <summary>Stamps <see cref="ModifiedAt"/> with the current UTC time.</summary>
        public void MarkModified()
        {
            // Uses the same format as CreatedAt so the two stamps stay comparable as strings.
            ModifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        public override string ToString()
        {
            return $"ColorManagerData(Project: {ProjectId}, {Folders?.Count ?? 0} folders)";
        }
    }
}
