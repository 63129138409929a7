/*
 * Public view of a player profile: uid, username, self description and BGG handle, plus a designer
 * flag and a publish time. Those two are non-nullable, so absent keys read as false and 0, and
 * serialization always writes them.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models;

public class PublicProfile
{
	[JsonProperty("user_uid", Order = 1)]
	public string UserUid { get; set; } = "";

	[JsonProperty("username", Order = 2)]
	public string Username { get; set; } = "";

	[JsonProperty("self_description", Order = 3)]
	public string SelfDescription { get; set; } = "";

	[JsonProperty("bgg_handle", Order = 4)]
	public string BggHandle { get; set; } = "";

	// @serverside-json-guarantee: designer=absent
	[JsonProperty("designer", Order = 5)]
	public bool Designer { get; set; }

	// @serverside-json-guarantee: published_at=absent
	[JsonProperty("published_at", Order = 6)]
	public long PublishedAt { get; set; }
}
