/*
 * Completes the invitation mail OTP step. Alongside the code secret, it returns the validation_uid
 * issued at start, as in MailOtpStartResponse, plus the entered validation code.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: validation_uid=empty_string
// @serverside-json-guarantee: validation_code=empty_string
public class DorrovanInviteMailOtpVerifyRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("validation_uid", Order = 2)]
	public string ValidationUid { get; set; } = "";

	[JsonProperty("validation_code", Order = 3)]
	public string ValidationCode { get; set; } = "";
}
