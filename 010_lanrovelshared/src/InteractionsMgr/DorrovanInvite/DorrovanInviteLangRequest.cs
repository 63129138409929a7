/*
 * Request body pairing an invitation code secret with a language value; both default to "" when
 * the key is absent.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: lang=empty_string
public class DorrovanInviteLangRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("lang", Order = 2)]
	public string Lang { get; set; } = "";
}
