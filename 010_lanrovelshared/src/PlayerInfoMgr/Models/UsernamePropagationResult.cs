/*
 * Reports the result of propagating a username for one user. It states whether the change applied,
 * whether player info changed, how many profile change requests and played game seats were
 * updated, and when it synced. Counts and time read as 0 when absent.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models;

public class UsernamePropagationResult
{
	[JsonProperty("user_uid", Order = 1)]
	public string UserUid { get; set; } = "";

	[JsonProperty("username", Order = 2)]
	public string Username { get; set; } = "";

	[JsonProperty("applied", Order = 3)]
	public bool Applied { get; set; }

	[JsonProperty("playerinfo_updated", Order = 4)]
	public bool PlayerInfoUpdated { get; set; }

	[JsonProperty("profile_change_requests_updated", Order = 5)]
	public int ProfileChangeRequestsUpdated { get; set; }

	[JsonProperty("played_game_seats_updated", Order = 6)]
	public int PlayedGameSeatsUpdated { get; set; }

	[JsonProperty("synced_at", Order = 7)]
	public long SyncedAt { get; set; }
}
