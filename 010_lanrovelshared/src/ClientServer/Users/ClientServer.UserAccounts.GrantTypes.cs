/*
 * Names two grant types plus the attribute keys a grant can carry. The grant type values come from
 * nameof, so each value is the same text as its identifier.
 */
namespace lanrovel.shared.ClientServer.Users;

public static class GrantTypes
{
	public const string GameTableAccess = nameof(GameTableAccess);
	public const string GameHostAccess = nameof(GameHostAccess);

	public const string AttrMaxRedemptions = "max_redemptions";
	public const string AttrProjectUid = "project_uid";
	public const string AttrPlay2dPlayfield = "play2d_playfield";
	public const string AttrPlay2dPlayfieldOptions = "play2d_playfield_options";
	public const string AttrOwnerName = "owner_name";

	public const string AttrInviteGrantId = "invite_grant_id";
}
