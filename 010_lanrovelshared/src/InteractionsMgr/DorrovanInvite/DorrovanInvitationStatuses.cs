namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

/// <summary>
/// Closed wire vocabulary for invitation/invite status strings. 'creating' is the
/// correlation-key reservation state (never exposed on the wire).
/// </summary>
public static class DorrovanInvitationStatuses
{
	/// <summary>
	/// Creating is left out of All because it never appears on the wire.
	/// </summary>
	public const string Creating = "creating";
	public const string Pending = "pending";
	public const string Usernamed = "usernamed";
	public const string Authd = "authd";
	public const string Paid = "paid";
	public const string Created = "created";

	/// <summary>
	/// Excludes Creating; checking a stored record against All rejects a reservation.
	/// </summary>
	public static readonly string[] All =
		{
			Pending, Usernamed, Authd, Paid, Created
		};
}
