using System;

namespace lanrovel.shared.PlayerInfoMgr.Models;

/// <summary>
/// Canonical visibility-level identifiers — the ``visibility`` key on a played_games
/// document and the ``level`` (and append target) of a friendship_status change.
/// ``All`` preserves natural ordering for a selection UI.
/// </summary>
public static class VisibilityLevels
{
	/// <summary>
	/// These literal strings are the stored and wire values, so renaming one breaks existing
	/// documents.
	/// </summary>
	public const string OnlyMe = "onlyme";
	public const string MyFriends = "myfriends";
	public const string PlayedWith = "played_with";
	public const string Public = "public";

	/// <summary>
	/// Order runs from most private to most public for display; IsValid relies only on membership.
	/// </summary>
	public static readonly string[] All = { OnlyMe, MyFriends, PlayedWith, Public };

	/// <summary>
	/// Case-sensitive exact match; null, empty and differently cased values are rejected.
	/// </summary>
	public static bool IsValid(string level) => level != null && Array.IndexOf(All, level) >= 0;
}
