/*
 * Status reply for a polled sign-in session: a status string, user data and an error message.
 */
namespace lanrovel.shared.InteractionsMgr;

using lanrovel.shared.ClientServer.Users;
using Newtonsoft.Json;

// @serverside-json-guarantee: status=empty_string
// @serverside-json-guarantee: error_message=absent
public class GisSessionStatusResponse
{
	[JsonProperty("status", Order = 1)]
	public string Status { get; set; } = "";

	/// <summary>
	/// These have no initializer, so data and error_message serialize as JSON null when unset
	/// rather than being omitted.
	/// </summary>
	[JsonProperty("data", Order = 2)]
	public AuthenticatedUserInfo Data { get; set; }

	[JsonProperty("error_message", Order = 3)]
	public string ErrorMessage { get; set; }
}
