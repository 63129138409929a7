/*
 * Returns the validation uid later sent by resend and verify requests, plus validity and resend
 * timing; absent numbers read as 0.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: validation_uid=empty_string
public class MailOtpStartResponse
{
	[JsonProperty("validation_uid", Order = 1)]
	public string ValidationUid { get; set; } = "";

	[JsonProperty("valid_minutes", Order = 2)]
	public int ValidMinutes { get; set; }

	[JsonProperty("resend_interval_seconds", Order = 3)]
	public int ResendIntervalSeconds { get; set; }
}
