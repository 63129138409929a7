/*
 * Defines the serializable records that group a library's assets into folders: folder definitions,
 * folder-to-asset assignments, and a manifest that holds lists of both. Each class keeps its data
 * in public fields, with timestamps stored as strings, and its properties read and write those
 * same fields. Every DateTime setter formats through LibraryFolderDefinition.ToStoredTime, so all
 * three classes store one timestamp format, and every getter parses the string back. Records refer
 * to folders by uid strings (folderUid, parentFolderUid), not by object references.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Represents a user-created folder within a library.
    /// </summary>
    [Serializable]
    public class LibraryFolderDefinition
    {
        /// <summary>
        /// Serialized state lives in these fields, and the properties below wrap the same fields,
        /// so the two views never diverge.
        /// </summary>
        public string folderUid = "";
        public string name = "";
        /// <summary>
        /// Stays null unless the two-argument constructor is given a parent; color, icon and
        /// thumbnail also start null rather than empty.
        /// </summary>
        public string parentFolderUid;
        public string createdAt = "";
        public string modifiedAt = "";
        public string color;
        public string icon;
        public string description = "";
        public string thumbnail;
        /// <summary>
        /// Values are typed object, so each reader must cast entries itself.
        /// </summary>
        public Dictionary<string, object> metadata = new Dictionary<string, object>();

        /// <summary>
        /// Each call makes a new Guid string for the uid and stamps both timestamps from separate
        /// reads of the UTC clock.
        /// </summary>
        public LibraryFolderDefinition()
        {
            folderUid = Guid.NewGuid().ToString();
            createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        public LibraryFolderDefinition(string name, string parentFolderUid = null)
        {
            this.folderUid = Guid.NewGuid().ToString();
            this.name = name;
            this.parentFolderUid = parentFolderUid;
            this.createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            this.modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        // Helper properties
        public string FolderUid
        {
            get => folderUid;
            set => folderUid = value;
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string ParentFolderUid
        {
            get => parentFolderUid;
            set => parentFolderUid = value;
        }

        public DateTime CreatedAt
        {
            // With default parsing styles, TryParse turns the trailing Z into a Local-kind time in
            // the machine's zone; an empty or unparsable string yields the current UTC time
            // instead, a different value on each read.
            get => DateTime.TryParse(createdAt, out var dt) ? dt : DateTime.UtcNow;
            // The setter always appends "Z". A local DateTime is converted to UTC first; other
            // kinds are formatted as given.
            set => createdAt = ToStoredTime(value);
        }

        public DateTime ModifiedAt
        {
            get => DateTime.TryParse(modifiedAt, out var dt) ? dt : DateTime.UtcNow;
            set => modifiedAt = ToStoredTime(value);
        }

        /// <summary>
        /// Example: a Local 10:00 on a machine at UTC+2 becomes 08:00 UTC and is stored with a time
        /// part of 08:00:00.000000Z; the getters parse it back to local 10:00, so reading a value
        /// and writing it back keeps the same instant.
        /// </summary>
        internal static string ToStoredTime(DateTime value) =>
            (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");

        public string Color
        {
            get => color;
            set => color = value;
        }

        public string Icon
        {
            get => icon;
            set => icon = value;
        }

        public string Description
        {
            get => description;
            set => description = value;
        }

        public string Thumbnail
        {
            get => thumbnail;
            set => thumbnail = value;
        }

        /// <summary>
        /// The setter swaps the whole dictionary reference, so assigning null leaves metadata null
        /// for every later reader.
        /// </summary>
        public Dictionary<string, object> Metadata
        {
            get => metadata;
            set => metadata = value;
        }
    }

    /// <summary>
    /// Represents an asset assigned to a folder in the library.
    /// </summary>
    [Serializable]
    public class LibraryFolderAsset
    {
        public string folderUid = "";
        public string assetType = "";

        /// <summary>Redundant with storage context. No longer written. Kept for legacy deserialization.</summary>
        [Obsolete("Redundant with storage context. No longer written. Kept for legacy deserialization.")]
        public string catalogUid;

        public string originalFolderUid;
        public string assetPath = "";
        public string addedAt = "";
        public string notes = "";
        public List<string> tags = new List<string>();

        // Metadata for display
        public string displayName = "";

        public LibraryFolderAsset()
        {
            addedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        /// <summary>
        /// Stores folder, type and path as passed and stamps addedAt with the current UTC time;
        /// originalFolderUid stays null.
        /// </summary>
        public LibraryFolderAsset(string folderUid, string assetType, string catalogUid, string assetPath)
        {
            this.folderUid = folderUid;
            this.assetType = assetType;
            this.assetPath = assetPath;
            this.addedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        // Helper property for DateTime
        public DateTime AddedAt
        {
            get => DateTime.TryParse(addedAt, out var dt) ? dt : DateTime.UtcNow;
            set => addedAt = LibraryFolderDefinition.ToStoredTime(value);
        }
    }

    /// <summary>
    /// Container for all library organizational data (folders and asset mappings).
    /// </summary>
    [Serializable]
    public class LibraryFolderManifest
    {
        /// <summary>
        /// Both constructors set version to 1 and start with empty folders and folderAssets lists,
        /// so a newly built manifest has non-null lists to add to.
        /// </summary>
        public int version;

        /// <summary>Redundant with storage context. No longer written. Kept for legacy deserialization.</summary>
        [Obsolete("Redundant with storage context. No longer written. Kept for legacy deserialization.")]
        public string catalogUid;

        public List<LibraryFolderDefinition> folders;
        public List<LibraryFolderAsset> folderAssets;
        public string createdAt;
        public string modifiedAt;
        public string thumbnailPath;
        /// <summary>
        /// Unlike the other classes, metadata here is an auto-property rather than a public field.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();

        public LibraryFolderManifest()
        {
            version = 1;
            folders = new List<LibraryFolderDefinition>();
            folderAssets = new List<LibraryFolderAsset>();
            createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        public LibraryFolderManifest(string catalogUid)
        {
            version = 1;
            folders = new List<LibraryFolderDefinition>();
            folderAssets = new List<LibraryFolderAsset>();
            createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        }

        // Helper properties for DateTime
        public DateTime CreatedAt
        {
            get => DateTime.TryParse(createdAt, out var dt) ? dt : DateTime.UtcNow;
            set => createdAt = LibraryFolderDefinition.ToStoredTime(value);
        }

        public DateTime ModifiedAt
        {
            get => DateTime.TryParse(modifiedAt, out var dt) ? dt : DateTime.UtcNow;
            set => modifiedAt = LibraryFolderDefinition.ToStoredTime(value);
        }
    }
}
