/*
 * Newtonsoft.Json form of one profile details correction: who submitted it, the proposed self
 * description, BoardGameGeek handle and designer flag, then its status and review outcome.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models;

public class ProfileChangeRequest
{
	[JsonProperty("uid", Order = 1)]
	public string Uid { get; set; } = "";

	[JsonProperty("user_uid", Order = 2)]
	public string UserUid { get; set; } = "";

	[JsonProperty("username", Order = 3)]
	public string Username { get; set; } = "";

	[JsonProperty("self_description", Order = 4)]
	public string SelfDescription { get; set; } = "";

	[JsonProperty("bgg_handle", Order = 5)]
	public string BggHandle { get; set; } = "";

	// @serverside-json-guarantee: designer=absent
	[JsonProperty("designer", Order = 6)]
	public bool Designer { get; set; }

	/// <summary>
	/// Starts at the pending value of ProfileChangeStatuses, whose IsValid accepts only its four
	/// strings.
	/// </summary>
	[JsonProperty("status", Order = 7)]
	public string Status { get; set; } = "pending";

	// @serverside-json-guarantee: submitted_at=absent
	[JsonProperty("submitted_at", Order = 8)]
	public long SubmittedAt { get; set; }

	/// <summary>
	/// Nullable, unlike SubmittedAt, so a correction with no recorded review time carries null.
	/// </summary>
	[JsonProperty("reviewed_at", Order = 9)]
	public long? ReviewedAt { get; set; }

	[JsonProperty("reviewed_by_uid", Order = 10)]
	public string ReviewedByUid { get; set; }

	[JsonProperty("review_comment", Order = 11)]
	public string ReviewComment { get; set; }
}
