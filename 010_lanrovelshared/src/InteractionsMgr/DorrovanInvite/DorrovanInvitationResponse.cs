/*
 * Carries invitation state for the invitee: status, payment state, username, language, claim
 * method and emails, the product window, origin and optional authenticated user info. It omits the
 * secret and creator fields of DorrovanInvitationAdminResponse. Strings default to "", so absent
 * keys never surface as null.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using lanrovel.shared.ClientServer.Users;
using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_id=empty_string
// @serverside-json-guarantee: status=empty_string
// @serverside-json-guarantee: payment_status=empty_string
// @serverside-json-guarantee: lang=empty_string
// @serverside-json-guarantee: username=empty_string
// @serverside-json-guarantee: auth_method=empty_string
// @serverside-json-guarantee: auth_gis_email=empty_string
// @serverside-json-guarantee: auth_email=empty_string
// @serverside-json-guarantee: product=empty_string
// @serverside-json-guarantee: available_from=always_defined
// @serverside-json-guarantee: available_to=always_defined
// @serverside-json-guarantee: origin=empty_string
// @serverside-json-guarantee: authenticated_user_info=?
public class DorrovanInvitationResponse
{
	[JsonProperty("inv_code_id", Order = 1)]
	public string InvCodeId { get; set; } = "";

	[JsonProperty("status", Order = 2)]
	public string Status { get; set; } = "";

	/// <summary>
	/// Declared second, but Order 11 writes payment_status after available_to in the output.
	/// </summary>
	[JsonProperty("payment_status", Order = 11)]
	public string PaymentStatus { get; set; } = "";

	[JsonProperty("lang", Order = 3)]
	public string Lang { get; set; } = "";

	[JsonProperty("username", Order = 4)]
	public string Username { get; set; } = "";

	/// <summary>
	/// AuthMethod carries claim values such as "self" or "played" from DorrovanInvitationOrigins.
	/// </summary>
	[JsonProperty("auth_method", Order = 5)]
	public string AuthMethod { get; set; } = "";

	[JsonProperty("auth_gis_email", Order = 6)]
	public string AuthGisEmail { get; set; } = "";

	[JsonProperty("auth_email", Order = 7)]
	public string AuthEmail { get; set; } = "";

	[JsonProperty("product", Order = 8)]
	public string Product { get; set; } = "";

	[JsonProperty("available_from", Order = 9)]
	public long AvailableFrom { get; set; }

	[JsonProperty("available_to", Order = 10)]
	public long AvailableTo { get; set; }

	/// <summary>
	/// Uses the open vocabulary of DorrovanInvitationOrigins: Played builds "played:" plus a table
	/// uid, and PlayedTableUid reverses it.
	/// </summary>
	[JsonProperty("origin", Order = 12)]
	public string Origin { get; set; } = "";

	/// <summary>
	/// With NullValueHandling.Ignore, a null value drops the key from the output entirely, and an
	/// incoming null leaves the property untouched.
	/// </summary>
	[JsonProperty("authenticated_user_info", NullValueHandling = NullValueHandling.Ignore, Order = 13)]
	public AuthenticatedUserInfo AuthenticatedUserInfo { get; set; }
}
