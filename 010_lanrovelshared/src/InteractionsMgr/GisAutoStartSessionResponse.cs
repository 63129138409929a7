/*
 * Reply to the auto-start request: an outcome string, a session id of the kind
 * GisPollSessionRequest and GisCompleteSessionRequest send back, and an email; each defaults to
 * "".
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: outcome=empty_string
// @serverside-json-guarantee: session_id=empty_string
// @serverside-json-guarantee: email=empty_string
public class GisAutoStartSessionResponse
{
	[JsonProperty("outcome", Order = 1)]
	public string Outcome { get; set; } = "";

	[JsonProperty("session_id", Order = 2)]
	public string SessionId { get; set; } = "";

	[JsonProperty("email", Order = 3)]
	public string Email { get; set; } = "";
}
