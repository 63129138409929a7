/*
 * Reply to a self-service invitation create, carrying an Ok flag, the new code's id and secret,
 * and a reject reason.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_id=empty_string
// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: reject_reason=empty_string
// @serverside-json-guarantee: ok=always_defined
public class DorrovanInviteSelfCreateResponse
{
	/// <summary>
	/// Candidate values for RejectReason. Because const fields are static, Newtonsoft never writes
	/// them into the JSON.
	/// </summary>
	public const string RejectCodesExhausted = "codes_exhausted";
	public const string RejectRetryLater = "retry_later";

	[JsonProperty("ok", Order = 1)]
	public bool Ok { get; set; }

	[JsonProperty("inv_code_id", Order = 2)]
	public string InvCodeId { get; set; } = "";

	[JsonProperty("inv_code_secret", Order = 3)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("reject_reason", Order = 4)]
	public string RejectReason { get; set; } = "";
}
