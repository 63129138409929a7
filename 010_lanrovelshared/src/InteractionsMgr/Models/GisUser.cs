/*
 * Holds a Google-identified user: uid, email, whether that email is verified, and hosted domain.
 * EmailVerified is a plain bool, so a missing key reads as false, never true.
 */
namespace lanrovel.shared.InteractionsMgr.Models;

using Newtonsoft.Json;

// @serverside-json-guarantee: uid=empty_string
// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: email_verified=always_defined
// @serverside-json-guarantee: hosted_domain=empty_string
public class GisUser
{
	[JsonProperty("uid", Order = 1)]
	public string Uid { get; set; } = "";

	[JsonProperty("email", Order = 2)]
	public string Email { get; set; } = "";

	[JsonProperty("email_verified", Order = 3)]
	public bool EmailVerified { get; set; }

	[JsonProperty("hosted_domain", Order = 4)]
	public string HostedDomain { get; set; } = "";
}
