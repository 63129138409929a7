/*
 * Pairs an invitation code secret with a Google ID token, so one request names both the invitation
 * code and the Google identity presented for it.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: google_id_token=empty_string
public class DorrovanInviteGisRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("google_id_token", Order = 2)]
	public string GoogleIdToken { get; set; } = "";
}
