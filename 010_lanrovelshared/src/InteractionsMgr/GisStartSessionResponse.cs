/*
 * Reply to a session start, carrying the session id later used for polling and completing, plus a
 * URL; both default to "".
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: session_id=empty_string
// @serverside-json-guarantee: url=empty_string
public class GisStartSessionResponse
{
	[JsonProperty("session_id", Order = 1)]
	public string SessionId { get; set; } = "";

	[JsonProperty("url", Order = 2)]
	public string Url { get; set; } = "";
}
