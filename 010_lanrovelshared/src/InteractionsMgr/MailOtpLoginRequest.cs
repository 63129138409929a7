/*
 * Starts a mail OTP login. It carries the username, language, a code challenge whose verifier
 * later arrives in MailOtpVerifyLoginRequest, an email hint, the recipient email and name, the app
 * client id and the magic link base URL.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: username=empty_string
// @serverside-json-guarantee: lang=empty_string
// @serverside-json-guarantee: code_challenge=empty_string
// @serverside-json-guarantee: email_hint=empty_string
// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: name=empty_string
// @serverside-json-guarantee: app_client_id=empty_string
// @serverside-json-guarantee: magic_link_base_url=empty_string
public class MailOtpLoginRequest
{
	[JsonProperty("username", Order = 1)]
	public string Username { get; set; } = "";

	[JsonProperty("lang", Order = 2)]
	public string Lang { get; set; } = "";

	[JsonProperty("code_challenge", Order = 3)]
	public string CodeChallenge { get; set; } = "";

	[JsonProperty("email_hint", Order = 4)]
	public string EmailHint { get; set; } = "";

	/// <summary>
	/// Order 7 places email after app_client_id in the output, and magic_link_base_url at Order 8
	/// comes last.
	/// </summary>
	[JsonProperty("email", Order = 7)]
	public string Email { get; set; } = "";

	[JsonProperty("name", Order = 5)]
	public string Name { get; set; } = "";

	[JsonProperty("app_client_id", Order = 6)]
	public string AppClientId { get; set; } = "";

	[JsonProperty("magic_link_base_url", Order = 8)]
	public string MagicLinkBaseUrl { get; set; } = "";
}
