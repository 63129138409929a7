/*
 * Request body for starting an account checkout with product, price name, frontend URL and locale.
 * Unlike DorrovanInviteStripeCheckoutRequest, it names no invitation code.
 */
namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using Newtonsoft.Json;

// @serverside-json-guarantee: product_name=empty_string
// @serverside-json-guarantee: product_price_name=empty_string
// @serverside-json-guarantee: frontend_url=empty_string
// @serverside-json-guarantee: locale=empty_string
public class DorrovanAccountCheckoutRequest
{
	[JsonProperty("product_name", Order = 1)]
	public string ProductName { get; set; } = "";

	[JsonProperty("product_price_name", Order = 2)]
	public string ProductPriceName { get; set; } = "";

	[JsonProperty("frontend_url", Order = 3)]
	public string FrontendUrl { get; set; } = "";

	[JsonProperty("locale", Order = 4)]
	public string Locale { get; set; } = "";
}
