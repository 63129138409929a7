/*
 * Starts a mail OTP for association, naming the recipient email and name, language, app client id
 * and magic link base URL. Unlike MailOtpLoginRequest, it carries no code challenge, and
 * MailOtpVerifyAssociateRequest correspondingly sends no verifier.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: name=empty_string
// @serverside-json-guarantee: lang=empty_string
// @serverside-json-guarantee: app_client_id=empty_string
// @serverside-json-guarantee: magic_link_base_url=empty_string
public class MailOtpAssociateRequest
{
	[JsonProperty("email", Order = 1)]
	public string Email { get; set; } = "";

	[JsonProperty("name", Order = 2)]
	public string Name { get; set; } = "";

	[JsonProperty("lang", Order = 3)]
	public string Lang { get; set; } = "";

	[JsonProperty("app_client_id", Order = 4)]
	public string AppClientId { get; set; } = "";

	[JsonProperty("magic_link_base_url", Order = 5)]
	public string MagicLinkBaseUrl { get; set; } = "";
}
