/*
 * Completes a mail OTP login: the validation uid and code identify the OTP, and code_verifier
 * pairs with the code_challenge sent in MailOtpLoginRequest and stored on MailOtp. The app client
 * id is sent too, and all fields default to "".
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: validation_uid=empty_string
// @serverside-json-guarantee: validation_code=empty_string
// @serverside-json-guarantee: code_verifier=empty_string
// @serverside-json-guarantee: app_client_id=empty_string
public class MailOtpVerifyLoginRequest
{
	[JsonProperty("validation_uid", Order = 1)]
	public string ValidationUid { get; set; } = "";

	[JsonProperty("validation_code", Order = 2)]
	public string ValidationCode { get; set; } = "";

	[JsonProperty("code_verifier", Order = 3)]
	public string CodeVerifier { get; set; } = "";

	[JsonProperty("app_client_id", Order = 4)]
	public string AppClientId { get; set; } = "";
}
