/*
 * Starts a Google sign-in session in one request. It sends the ID token, a code challenge, the app
 * client id, an invitation code id and secret, and a language; every string defaults to "".
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: google_id_token=empty_string
// @serverside-json-guarantee: code_challenge=empty_string
// @serverside-json-guarantee: create_if_missing=absent
// @serverside-json-guarantee: app_client_id=empty_string
// @serverside-json-guarantee: inv_code_id=empty_string
// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: lang=empty_string
public class GisAutoStartSessionRequest
{
	[JsonProperty("google_id_token", Order = 1)]
	public string GoogleIdToken { get; set; } = "";

	[JsonProperty("code_challenge", Order = 2)]
	public string CodeChallenge { get; set; } = "";

	/// <summary>
	/// This is a non-nullable bool: an absent key reads as false, and serialization always writes
	/// true or false rather than omitting it.
	/// </summary>
	[JsonProperty("create_if_missing", Order = 3)]
	public bool CreateIfMissing { get; set; }

	[JsonProperty("app_client_id", Order = 4)]
	public string AppClientId { get; set; } = "";

	[JsonProperty("inv_code_id", Order = 5)]
	public string InvCodeId { get; set; } = "";

	[JsonProperty("inv_code_secret", Order = 6)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("lang", Order = 7)]
	public string Lang { get; set; } = "";
}
