/*
 * Has the same product, price name, frontend URL and locale fields as
 * DorrovanAccountCheckoutRequest, preceded by an invitation code secret at Order 1. Order only
 * shapes output, so keys may arrive in any order and are matched by name.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: inv_code_secret=empty_string
// @serverside-json-guarantee: product_name=empty_string
// @serverside-json-guarantee: product_price_name=empty_string
// @serverside-json-guarantee: frontend_url=empty_string
// @serverside-json-guarantee: locale=empty_string
public class DorrovanInviteStripeCheckoutRequest
{
	[JsonProperty("inv_code_secret", Order = 1)]
	public string InvCodeSecret { get; set; } = "";

	[JsonProperty("product_name", Order = 2)]
	public string ProductName { get; set; } = "";

	[JsonProperty("product_price_name", Order = 3)]
	public string ProductPriceName { get; set; } = "";

	[JsonProperty("frontend_url", Order = 4)]
	public string FrontendUrl { get; set; } = "";

	[JsonProperty("locale", Order = 5)]
	public string Locale { get; set; } = "";
}
