/*
 * Request body carrying only an invitation code secret, which defaults to "" when absent.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
public class DorrovanInviteCodeRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";
}
