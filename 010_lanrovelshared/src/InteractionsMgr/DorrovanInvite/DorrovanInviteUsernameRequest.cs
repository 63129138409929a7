/*
 * Request body pairing an invitation code secret with a username; both default to "" when absent.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: username=empty_string
public class DorrovanInviteUsernameRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("username", Order = 2)]
	public string Username { get; set; } = "";
}
