namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Wire vocabulary for <c>inv_codes.origin</c> (subscription provenance) and the
/// claim choreography that keys off it. The value set is deliberately open, so
/// these are reserved tokens plus one shape, not a closed enum.
/// </summary>
public static class DorrovanInvitationOrigins
{
	/// <summary>Self-serve: claimed at creation from
	/// authenticated_user_info.</summary>
	public const string Self = "self";

	/// <summary>Minted by an admin for a named person: born unclaimed (credentials
	/// null) for the admin-mediated provisioning path.</summary>
	public const string Admin = "admin";

	/// <summary>Acquisition signup batch.</summary>
	public const string Signup = "signup";

	/// <summary>Played-into origin prefix: <c>played:</c> + host table uid.</summary>
	public const string PlayedPrefix = "played:";

	/// <summary>InvCodeInfo.AuthMethod values minted at claim (not invitation-level
	/// — distinct wire concept).</summary>
	public const string ClaimSelf = "self";
	/// <summary>
	/// ClaimSelf shares its "self" value with Self; telling them apart relies on which field holds
	/// the value.
	/// </summary>
	public const string ClaimPlayed = "played";

	/// <summary>
	/// Must match the 64 upper bound in TableUidPattern; change both together.
	/// </summary>
	public const int MaxTableUidLength = 64;

	/// <summary>table_uid grammar: alnum . _ : - , 1..64 chars. Values outside this
	/// are storable but don't address a playable.</summary>
	private static readonly Regex TableUidPattern =
		new Regex("^[A-Za-z0-9._:-]{1,64}$", RegexOptions.Compiled);

	/// <summary>
	/// Null and empty are invalid; "t.1:a-b" passes, "a b" fails.
	/// </summary>
	public static bool IsValidTableUid(string tableUid) =>
		tableUid != null && TableUidPattern.IsMatch(tableUid);

	/// <summary>
	/// Does not validate; Played("x") gives "played:x" even for an invalid uid.
	/// </summary>
	public static string Played(string tableUid) => PlayedPrefix + tableUid;

	/// <summary>
	/// Requires at least one character after the prefix, so "played:" alone is not played;
	/// case-sensitive.
	/// </summary>
	public static bool IsPlayed(string origin) =>
		origin != null && origin.Length > PlayedPrefix.Length && origin.StartsWith(PlayedPrefix, StringComparison.Ordinal);

	/// <summary>The playable a played-into origin references, or null.</summary>
	public static string PlayedTableUid(string origin)
	{
		// Returns the suffix unvalidated; "played:a b" yields "a b".
		if (!IsPlayed(origin))
		{
			return null;
		}
		return origin.Substring(PlayedPrefix.Length);
	}
}
