/*
 * Asks for the status of a Stripe checkout session, naming it by session id plus a separate
 * session secret; neither field references an invitation code.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: stripe_session_id=empty_string
// @serverside-json-guarantee: session_secret=empty_string
public class DorrovanInviteQueryStatusRequest
{
	[JsonProperty("stripe_session_id", Order = 1)]
	public string StripeSessionId { get; set; } = "";

	[JsonProperty("session_secret", Order = 2)]
	public string SessionSecret { get; set; } = "";
}
