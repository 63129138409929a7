/*
 * Completes a started sign-in session by sending the session id from a start response together
 * with a Google ID token and the app client id; all default to "".
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: session_id=empty_string
// @serverside-json-guarantee: google_id_token=empty_string
// @serverside-json-guarantee: app_client_id=empty_string
public class GisCompleteSessionRequest
{
	[JsonProperty("session_id", Order = 1)]
	public string SessionId { get; set; } = "";

	[JsonProperty("google_id_token", Order = 2)]
	public string GoogleIdToken { get; set; } = "";

	[JsonProperty("app_client_id", Order = 3)]
	public string AppClientId { get; set; } = "";
}
