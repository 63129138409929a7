/*
 * Starts a mail OTP step for an invitation code: the secret names the code, while email, name and
 * lang describe the recipient. The verify request then sends back a validation uid and code.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: name=empty_string
// @serverside-json-guarantee: lang=empty_string
public class DorrovanInviteMailOtpStartRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("email", Order = 2)]
	public string Email { get; set; } = "";

	[JsonProperty("name", Order = 3)]
	public string Name { get; set; } = "";

	[JsonProperty("lang", Order = 4)]
	public string Lang { get; set; } = "";
}
