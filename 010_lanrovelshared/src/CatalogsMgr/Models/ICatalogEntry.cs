using System;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models;

/// <summary>
/// Interface for catalog entries
/// </summary>
public interface ICatalogEntry
{
	/// <summary>
	/// A unique ID
	/// </summary>
	string Uid { get; set; }

	/// <summary>
	/// Name of the entry (displayed in UI)
	/// </summary>
	string Name { get; set; }

	/// <summary>
	/// Description of the entry
	/// </summary>
	string Description { get; set; }

	/// <summary>
	/// Optional thumbnail URL
	/// </summary>
	string? ThumbnailUrl { get; set; }

	public CatalogAccessControl AccessControl
	{
		get; set;
	}

	/// <summary>
	/// Unix timestamp (milliseconds) when the entity was created
	/// </summary>
	long CreatedAt { get; set; }

	/// <summary>
	/// UID of the user who created the entity
	/// </summary>
	string CreatedByUid { get; set; }

	/// <summary>
	/// Username of the user who created the entity (for display purposes)
	/// </summary>
	string CreatedByUsername { get; set; }

	/// <summary>
	/// The original creator of this entry.
	/// </summary>
	string? OriginalCreatorUid { get; set; }

	/// <summary>
	/// Unix timestamp (milliseconds) when the entity was last modified
	/// </summary>
	long LastModifiedAt { get; set; }

	/// <summary>
	/// UID of the user who last modified the entity
	/// </summary>
	string LastModifiedByUid { get; set; }

	/// <summary>
	/// Username of the user who last modified the entity (for display purposes)
	/// </summary>
	string LastModifiedByUsername { get; set; }

	/// <summary>
	/// Folder where files are stored
	/// </summary>
	public string? StoreFolder { get; set; }

    /// <summary>
    /// Free-form status string; nothing here restricts its values.
    /// </summary>
    string? EntryStatus { get; set; }

	/// <summary>
	/// Filtered on through the FilterTestModes values.
	/// </summary>
	bool TestEntry { get; set; }

    /// <summary>
    /// Version manifest
    /// </summary>
	CatalogManifest Manifest { get; set; }

	/// <summary>
	/// Next available version number for sequential version generation
	/// </summary>
	int NextVersion { get; set; }
}

/// <summary>
/// Hyphenated wire values, unlike the underscore style used elsewhere.
/// </summary>
public static class FilterTestModes
{
	public const string Both = "both";
	public const string TestOnly = "test-only";
	public const string NoTest = "no-test";
}

/// <summary>
/// Builder interface for catalog entries
/// </summary>
public interface ICatalogEntryBuilder<out T> where T : ICatalogEntry
{
	/// <summary>
	/// Covariant in T, so a builder of a derived entry can be used where a builder of a base entry
	/// is expected.
	/// </summary>
	T Build();
}
