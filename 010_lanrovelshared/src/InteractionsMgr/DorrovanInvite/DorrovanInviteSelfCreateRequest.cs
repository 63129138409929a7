namespace lanrovel.shared.InteractionsMgr.DorrovanInvite;

using lanrovel.shared.ClientServer.Models;
using Newtonsoft.Json;

// @serverside-json-guarantee: lang=empty_string
// @serverside-json-guarantee: mkt_source=empty_string
// @serverside-json-guarantee: origin=empty_string
// @serverside-json-guarantee: play_certificate=?
public class DorrovanInviteSelfCreateRequest
{
	/// <summary>
	/// Requests a self-created invitation; Lang and MktSource default to empty.
	/// </summary>
	[JsonProperty("lang", Order = 1)]
	public string Lang { get; set; } = "";

	[JsonProperty("mkt_source", Order = 2)]
	public string MktSource { get; set; } = "";

	/// <summary>Origin registry: self (default) or played:&lt;table_uid&gt;.</summary>
	[JsonProperty("origin", Order = 3)]
	public string Origin { get; set; } = "";

	/// <summary>Optional deal certificate for the played: origin; omitted from the
	/// JSON when null.</summary>
	[JsonProperty("play_certificate", NullValueHandling = NullValueHandling.Ignore, Order = 4)]
	public PlayCertificate PlayCertificate { get; set; }
}
