/*
 * Holds the string constants for sign-in sessions: their status, from pending to completed, failed
 * or expired; their mode; and the outcome of an automatic start, which includes signed in,
 * created, existing account and no account.
 */
namespace lanrovel.shared.InteractionsMgr;

public static class GisSessionStatuses
{
	public const string Pending = "pending";
	public const string Completed = "completed";
	public const string Failed = "failed";
	public const string Expired = "expired";
}

public static class GisSessionModes
{
	public const string Login = "login";
	public const string Associate = "associate";
	public const string Auto = "auto";
}

public static class GisAutoStartOutcomes
{
	public const string SignedIn = "signed_in";
	public const string Created = "created";
	public const string ExistingAccount = "existing_account";
	public const string NoAccount = "no_account";
}
