/*
 * Carries one invitation record for administrative views as a flat JSON object, serialized through
 * Newtonsoft with each property's Order setting its output position. Every string starts as "" and
 * every number or flag as 0 or false, so a key missing from incoming JSON leaves that default
 * rather than null.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite.Admin;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_id=empty_string
// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: status=empty_string
// @serverside-json-guarantee: created_at=always_defined
// @serverside-json-guarantee: created_by_username=empty_string
// @serverside-json-guarantee: created_by_uid=empty_string
// @serverside-json-guarantee: username=empty_string
// @serverside-json-guarantee: lang=empty_string
// @serverside-json-guarantee: auth_method=empty_string
// @serverside-json-guarantee: auth_gis_email=empty_string
// @serverside-json-guarantee: auth_email=empty_string
// @serverside-json-guarantee: comment=empty_string
// @serverside-json-guarantee: product=empty_string
// @serverside-json-guarantee: available_from=always_defined
// @serverside-json-guarantee: available_to=always_defined
// @serverside-json-guarantee: user_uid=empty_string
// @serverside-json-guarantee: origin=empty_string
// @serverside-json-guarantee: selfgenerated=always_defined
// @serverside-json-guarantee: created_by_ip=empty_string
// @serverside-json-guarantee: mkt_source=empty_string
// @serverside-json-guarantee: payment_status=empty_string
public class DorrovanInvitationAdminResponse
{
	/// <summary>
	/// Unlike DorrovanInvitationResponse, this admin shape returns the secret alongside the id,
	/// together with the created_by_* fields.
	/// </summary>
	[JsonProperty("inv_code_id", Order = 1)]
	public string InvCodeId { get; set; } = "";

	[JsonProperty("inv_code_secret", Order = 2)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("status", Order = 3)]
	public string Status { get; set; } = "";

	/// <summary>
	/// Plain long with no initializer, so an absent created_at reads as 0 rather than failing
	/// deserialization.
	/// </summary>
	[JsonProperty("created_at", Order = 4)]
	public long CreatedAt { get; set; }

	[JsonProperty("created_by_username", Order = 5)]
	public string CreatedByUsername { get; set; } = "";

	[JsonProperty("created_by_uid", Order = 6)]
	public string CreatedByUid { get; set; } = "";

	[JsonProperty("username", Order = 7)]
	public string Username { get; set; } = "";

	[JsonProperty("lang", Order = 8)]
	public string Lang { get; set; } = "";

	[JsonProperty("auth_method", Order = 9)]
	public string AuthMethod { get; set; } = "";

	[JsonProperty("auth_gis_email", Order = 10)]
	public string AuthGisEmail { get; set; } = "";

	[JsonProperty("auth_email", Order = 11)]
	public string AuthEmail { get; set; } = "";

	[JsonProperty("comment", Order = 12)]
	public string Comment { get; set; } = "";

	[JsonProperty("product", Order = 13)]
	public string Product { get; set; } = "";

	[JsonProperty("available_from", Order = 14)]
	public long AvailableFrom { get; set; }

	[JsonProperty("available_to", Order = 15)]
	public long AvailableTo { get; set; }

	[JsonProperty("user_uid", Order = 16)]
	public string UserUid { get; set; } = "";

	/// <summary>
	/// Declared here, but Order 21 is the highest in the class, so origin is written last, after
	/// payment_status. DorrovanInvitationOrigins.IsPlayed and PlayedTableUid parse it: "played:t1"
	/// yields the table uid "t1", while "played:" alone yields null because IsPlayed requires
	/// characters after the prefix.
	/// </summary>
	[JsonProperty("origin", Order = 21)]
	public string Origin { get; set; } = "";

	/// <summary>
	/// Order 17 places selfgenerated directly after user_uid in the output.
	/// </summary>
	[JsonProperty("selfgenerated", Order = 17)]
	public bool SelfGenerated { get; set; }

	[JsonProperty("created_by_ip", Order = 18)]
	public string CreatedByIp { get; set; } = "";

	[JsonProperty("mkt_source", Order = 19)]
	public string MktSource { get; set; } = "";

	[JsonProperty("payment_status", Order = 20)]
	public string PaymentStatus { get; set; } = "";
}
