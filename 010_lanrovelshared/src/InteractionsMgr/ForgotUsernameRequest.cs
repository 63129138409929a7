/*
 * Request body naming an email address and a language; both default to "" when keys are missing.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: lang=empty_string
public class ForgotUsernameRequest
{
	[JsonProperty("email", Order = 1)]
	public string Email { get; set; } = "";

	[JsonProperty("lang", Order = 2)]
	public string Lang { get; set; } = "";
}
