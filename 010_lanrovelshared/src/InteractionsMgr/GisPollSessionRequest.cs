/*
 * Polls a sign-in session by id, sending a code verifier in place of the challenge given when the
 * session started.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: session_id=empty_string
// @serverside-json-guarantee: code_verifier=empty_string
public class GisPollSessionRequest
{
	[JsonProperty("session_id", Order = 1)]
	public string SessionId { get; set; } = "";

	[JsonProperty("code_verifier", Order = 2)]
	public string CodeVerifier { get; set; } = "";
}
