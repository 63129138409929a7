/*
 * Starts a sign-in session for a username and email with a code challenge.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: username=empty_string
// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: code_challenge=empty_string
public class GisStartSessionRequest
{
	[JsonProperty("username", Order = 1)]
	public string Username { get; set; } = "";

	/// <summary>
	/// Order 3 writes email after code_challenge, though it is declared before it.
	/// </summary>
	[JsonProperty("email", Order = 3)]
	public string Email { get; set; } = "";

	[JsonProperty("code_challenge", Order = 2)]
	public string CodeChallenge { get; set; } = "";
}
