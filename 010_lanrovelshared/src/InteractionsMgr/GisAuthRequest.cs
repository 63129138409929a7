/*
 * Carries a single Google ID token, defaulting to "" when the key is missing.
 */
namespace lanrovel.shared.InteractionsMgr;

using Newtonsoft.Json;

// @serverside-json-guarantee: google_id_token=empty_string
public class GisAuthRequest
{
	[JsonProperty("google_id_token", Order = 1)]
	public string GoogleIdToken { get; set; } = "";
}
