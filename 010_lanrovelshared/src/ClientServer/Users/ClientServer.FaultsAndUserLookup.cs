/*
 * Holds the string reason codes for a failed user lookup: not found or invalid.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users;

public static class UserLookupErrorReasons
{
	public const string NotFound = "not_found";
	public const string Invalid = "invalid";
}
