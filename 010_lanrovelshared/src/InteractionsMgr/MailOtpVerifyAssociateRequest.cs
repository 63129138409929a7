/*
 * Verifies an association OTP with the validation uid, the entered code and the app client id;
 * unlike MailOtpVerifyLoginRequest, it sends no code verifier.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: validation_uid=empty_string
// @serverside-json-guarantee: validation_code=empty_string
// @serverside-json-guarantee: app_client_id=empty_string
public class MailOtpVerifyAssociateRequest
{
	[JsonProperty("validation_uid", Order = 1)]
	public string ValidationUid { get; set; } = "";

	[JsonProperty("validation_code", Order = 2)]
	public string ValidationCode { get; set; } = "";

	[JsonProperty("app_client_id", Order = 3)]
	public string AppClientId { get; set; } = "";
}
