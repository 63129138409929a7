using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using System.Collections.Concurrent;

namespace DORROVAN.Shared.Data;
/// <summary>
/// Catalog header information from SUC-H013
/// </summary>
public class CatalogHeaderInfo
{
    /// <summary>
    /// Header fields for one catalog. LastModifiedAt is in Unix seconds, suited to
    /// LibraryDebugFormatting.FormatUnixTime, where zero renders as "—".
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty; // "gameproject", "documentlibrary", "storage"
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
    public string Owner { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public long LastModifiedAt { get; set; } = 0; // Unix timestamp from server
    public int ManifestVersion { get; set; } = 0; // Version number from server
}

/// <summary>
/// Comprehensive statistics for debugging LibraryDataManager state
/// </summary>
public class LibraryDataManagerStats
{
    public RequestManagerStats? RequestManagerStats { get; set; }
    public DataTreeStats? DataTreeStats { get; set; }
    public bool IsInitialized { get; set; }
    public int LoadedManifestsCount { get; set; }
    public int VisualAssetQueuesCount { get; set; }
    public int VisibleAssetsCount { get; set; }

    /// <summary>
    /// Null stats objects render as empty text after their labels rather than throwing. Non-null
    /// ones use their own ToString.
    /// </summary>
    public override string ToString()
    {
        return $"LibraryDataManager - Initialized: {IsInitialized}\n" +
               $"Requests: {RequestManagerStats}\n" +
               $"Data Tree: {DataTreeStats}\n" +
               $"Loaded Manifests: {LoadedManifestsCount}\n" +
               $"Visual Asset Queues: {VisualAssetQueuesCount}\n" +
               $"Visible Assets: {VisibleAssetsCount}";
    }
}

/// <summary>
/// Event args for thumbnail loaded events
/// </summary>
public class ThumbnailLoadedEventArgs : EventArgs
{
    public string RequestId { get; set; }
    public string CatalogUid { get; set; }
    public string AssetPath { get; set; }
    /// <summary>Primary thumbnail bytes field</summary>
    public byte[] Thumbnail { get; set; }
    /// <summary>
    /// Alias for Thumbnail — both are set to the same array by LibraryDataManager.
    /// Callers may read either property.
    /// </summary>
    public byte[] ThumbnailData { get; set; }
    public string ContentType { get; set; }
}

/// <summary>
/// Event args for thumbnail load failed events
/// </summary>
public class ThumbnailLoadFailedEventArgs : EventArgs
{
    public string RequestId { get; set; }
    public string CatalogUid { get; set; }
    public string AssetPath { get; set; }
    public string ErrorMessage { get; set; }
    public Exception? Exception { get; set; }
}

/// <summary>
/// Shared formatting helpers for library diagnostics panels.
/// Produces human-readable byte sizes and timestamps.
/// </summary>
public static class LibraryDebugFormatting
{
    /// <summary>
    /// Formats a byte count as a human-readable string (B, KB, or MB).
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // Thresholds are binary (1024). For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and
        // 1048576 gives "1.0 MB". MB is the largest unit, so 5 GiB prints "5120.0 MB". Negative
        // counts fall in the first branch, so -5 gives "-5 B". The decimal separator follows the
        // current culture.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    /// <summary>
    /// Formats a Unix timestamp (seconds) as a local-time string "yyyy-MM-dd HH:mm".
    /// Returns "—" if unixSeconds is zero or negative.
    /// </summary>
    public static string FormatUnixTime(long unixSeconds)
    {
        // Converted with the machine's local time zone, so the same value prints differently
        // across zones. Values past the DateTimeOffset range make FromUnixTimeSeconds throw.
        if (unixSeconds > 0)
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            var local = dt.ToLocalTime();
            return local.ToString("yyyy-MM-dd HH:mm");
        }
        return "—";
    }
}

/// <summary>
/// Generic library folder representation that can be used across different clients.
/// Contains all folder information including metadata and hierarchy.
/// </summary>
public class LibraryFolder : ILibraryItem
{
    /// <summary>
    /// Unique identifier for this folder
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Display name of the folder
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Type of the folder (e.g., "Projects", "Documents", "Assets")
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// Child sub-folders
    /// </summary>
    public List<LibraryFolder> SubFolders { get; set; } = new List<LibraryFolder>();

    /// <summary>
    /// Owner of the folder (username or ID)
    /// </summary>
    public string? Owner { get; set; }

    /// <summary>
    /// Creation date of the folder
    /// </summary>
    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// Last modified date of the folder
    /// </summary>
    public DateTime? LastModified { get; set; }

    /// <summary>
    /// Description of the folder contents or purpose
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Parent folder ID (null for root folders)
    /// </summary>
    public string? ParentFolderId { get; set; }

    /// <summary>
    /// Color associated with this folder (hex format)
    /// </summary>
    public string? Color { get; set; }

    /// <summary>
    /// Icon identifier for this folder
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// Catalog ID this folder belongs to (for navigator integration)
    /// </summary>
    public string? CatalogId { get; set; }

    /// <summary>
    /// Thumbnail path for this folder
    /// </summary>
    public string? ThumbnailPath { get; set; }

    /// <summary>
    /// Whether this folder is virtual (not physically stored)
    /// </summary>
    public bool IsVirtual { get; set; }

    /// <summary>
    /// Number of files in this folder (approximate)
    /// </summary>
    public int FileCount { get; set; } = 0;

    /// <summary>
    /// Number of subfolders
    /// </summary>
    public int FolderCount { get; set; } = 0;

    /// <summary>
    /// Indicates whether this library item represents a folder.
    /// For LibraryFolder instances this is always <c>true</c>.
    /// </summary>
    bool ILibraryItem.IsFolder => true;

    /// <summary>
    /// Constructor
    /// </summary>
    public LibraryFolder(string id, string name, string type, List<LibraryFolder>? subFolders = null)
    {
        Id = id;
        Name = name;
        Type = type;
        // A null list is replaced, so SubFolders is never null after either constructor.
        SubFolders = subFolders ?? new List<LibraryFolder>();
    }

    /// <summary>
    /// Constructor with full parameters
    /// </summary>
    public LibraryFolder(string id, string name, string type, string owner,
                       DateTime? createdDate, DateTime? lastModified,
                       string description, List<LibraryFolder>? subFolders = null)
    {
        Id = id;
        Name = name;
        Type = type;
        Owner = owner;
        CreatedDate = createdDate;
        LastModified = lastModified;
        Description = description;
        SubFolders = subFolders ?? new List<LibraryFolder>();
    }

    /// <summary>
    /// Create a LibraryFolder from a catalog folder definition
    /// </summary>
    /// <param name="definition">The folder definition from catalog manifest</param>
    /// <param name="catalogId">The catalog this folder belongs to</param>
    /// <param name="owner">The owner username (optional)</param>
    /// <returns>LibraryFolder instance</returns>
    public static LibraryFolder FromDefinition(LibraryFolderDefinition definition, string catalogId, string? owner = null)
    {
        // Type is always "folder" and a missing owner becomes "Unknown". FileCount and FolderCount
        // stay 0 here; BuildTree fills them.
        return new LibraryFolder(
            id: definition.FolderUid,
            name: definition.Name,
            type: "folder", // All folders are of type "folder"
            owner: owner ?? "Unknown",
            createdDate: definition.CreatedAt,
            lastModified: definition.ModifiedAt,
            description: definition.description
        )
        {
            ParentFolderId = definition.ParentFolderUid,
            Color = definition.color,
            Icon = definition.icon,
            CatalogId = catalogId,
            IsVirtual = false,
            ThumbnailPath = definition.thumbnail
        };
    }

    /// <summary>
    /// Create a complete folder tree from catalog manifest data
    /// </summary>
    /// <param name="manifest">The catalog manifest containing folder definitions</param>
    /// <param name="catalogUid">The catalog UID</param>
    /// <param name="showDeleted">Whether to include deleted folders</param>
    /// <returns>List of root folders with their subfolder hierarchies</returns>
    public static List<LibraryFolder> BuildTree(LibraryFolderManifest? manifest, string catalogUid, bool showDeleted = false)
    {
        // A null manifest or null folder list yields an empty list, never null.
        if (manifest?.folders == null)
            return new List<LibraryFolder>();

        var folderDict = new Dictionary<string, LibraryFolder>();

        // First pass: Create all folders
        foreach (var folderDef in manifest.folders)
        {
            // Definitions without an ID cannot be linked and are dropped.
            if (folderDef == null || string.IsNullOrEmpty(folderDef.FolderUid))
                continue;

            // Skip the special deleted folders container unless requested
            if (folderDef.FolderUid == "__deleted__" && !showDeleted)
                continue;

            var folder = FromDefinition(folderDef, catalogUid);
            // A repeated FolderUid overwrites the earlier definition, so the last one wins.
            folderDict[folderDef.FolderUid] = folder;
        }

        // Second pass: Build hierarchy
        var rootFolders = new List<LibraryFolder>();

        // Only roots are sorted by name at the end. SubFolders keep the map's enumeration order.
        foreach (var folder in folderDict.Values)
        {
            // A parent ID absent from the map (unknown, dropped or skipped) makes the folder a
            // root rather than losing it.
            if (string.IsNullOrEmpty(folder.ParentFolderId) || !folderDict.ContainsKey(folder.ParentFolderId))
            {
                // This is a root folder
                rootFolders.Add(folder);
            }
            else
            {
                // This is a child folder - add it to its parent
                var parent = folderDict[folder.ParentFolderId];
                parent.SubFolders.Add(folder);
            }
        }

        // Add file counts from folder assets if available
        if (manifest.folderAssets != null)
        {
            foreach (var folderAsset in manifest.folderAssets)
            {
                // Counts only assets placed directly in a folder, not in its descendants. Assets
                // pointing at unknown or skipped folders are ignored.
                if (folderAsset != null && folderAsset.folderUid != null && folderDict.TryGetValue(folderAsset.folderUid, out var folder))
                {
                    folder.FileCount++;
                }
            }

            // Update folder counts
            foreach (var folder in folderDict.Values)
            {
                // Counts direct children only. This runs only when folderAssets is present, so
                // without it FolderCount stays 0 even for folders with children.
                folder.FolderCount = folder.SubFolders.Count;
            }
        }

        // Sort folders by name
        return rootFolders.OrderBy(f => f.Name).ToList();
    }

    /// <summary>
    /// Helper method to count total descendants for a list of folders
    /// </summary>
    public static int CountDescendants(List<LibraryFolder>? folders)
    {
        // Counts every folder at every level, including the given ones. Two roots with three
        // children each give 2 + 6 = 8.
        if (folders == null) return 0;

        int count = folders.Count;
        foreach (var folder in folders)
        {
            count += CountDescendants(folder.SubFolders);
        }

        return count;
    }

    /// <summary>
    /// Create a catalog root folder for navigation integration
    /// </summary>
    public static LibraryFolder CreateCatalogRoot(string catalogId, string catalogName, string catalogType, string owner)
    {
        // The ID "root-" + catalogId, such as "root-abc", is built here and belongs to no
        // manifest. The default dates bind to the nullable parameters, so both stay null.
        return new LibraryFolder(
            id: "root-" + catalogId,
            name: catalogName,
            type: catalogType,
            owner: owner,
            createdDate: default,
            lastModified: default,
            description: "",
            subFolders: null
        )
        {
            CatalogId = catalogId,
            ParentFolderId = null,
            IsVirtual = false
        };
    }
}

/// <summary>
/// Catalog asset information optimized for client overlay display
/// </summary>
[Serializable]
public class CatalogAssetInfo
{
    /// <summary>
    /// Unique asset identifier
    /// </summary>
    public string AssetId { get; set; } = "";

    /// <summary>
    /// Display name of the asset
    /// </summary>
    public string AssetName { get; set; } = "";

    /// <summary>
    /// Catalog ID containing this asset
    /// </summary>
    public string CatalogId { get; set; } = "";

    /// <summary>
    /// Catalog name containing this asset
    /// </summary>
    public string CatalogName { get; set; } = "";

    /// <summary>
    /// Catalog type (e.g., "3D Models", "Textures", "Audio")
    /// </summary>
    public string CatalogType { get; set; } = "";

    /// <summary>
    /// Specific asset type (e.g., "Model", "Texture2D", "AudioClip")
    /// </summary>
    public string AssetType { get; set; } = "";

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Folder path for organization
    /// </summary>
    public string FolderPath { get; set; } = "";

    /// <summary>
    /// Asset owner
    /// </summary>
    public string Owner { get; set; } = "";

    /// <summary>
    /// Creation date
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Description of the asset
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Whether this asset is publicly accessible
    /// </summary>
    public bool IsPublic { get; set; }

    /// <summary>
    /// Color coding for visual organization
    /// </summary>
    public string? DisplayColor { get; set; }
}
