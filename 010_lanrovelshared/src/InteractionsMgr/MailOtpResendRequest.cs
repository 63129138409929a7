/*
 * Requests another mail for an existing OTP by its validation uid, supplying the magic link base
 * URL again.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: validation_uid=empty_string
// @serverside-json-guarantee: magic_link_base_url=empty_string
public class MailOtpResendRequest
{
	[JsonProperty("validation_uid", Order = 1)]
	public string ValidationUid { get; set; } = "";

	[JsonProperty("magic_link_base_url", Order = 2)]
	public string MagicLinkBaseUrl { get; set; } = "";
}
