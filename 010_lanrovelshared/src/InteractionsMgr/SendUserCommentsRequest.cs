/*
 * Request body with a user's email and free-text comments; both default to "" when keys are
 * absent.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: user_email=empty_string
// @serverside-json-guarantee: user_comments=empty_string
public class SendUserCommentsRequest
{
	[JsonProperty("user_email", Order = 1)]
	public string UserEmail { get; set; } = "";

	[JsonProperty("user_comments", Order = 2)]
	public string UserComments { get; set; } = "";
}
