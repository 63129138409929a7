/*
 * Stored record of one mail OTP: the recipient email and name, purpose, language, code challenge,
 * related user uid, requester IP, user type and app client id. It also holds an outmail_uid of the
 * same shape as OutMail.Uid. Timestamps are plain longs that default to 0.
 */
namespace lanrovel.shared.InteractionsMgr.Models;

using Newtonsoft.Json;

// @serverside-json-guarantee: uid=empty_string
// @serverside-json-guarantee: email=empty_string
// @serverside-json-guarantee: purpose=empty_string
// @serverside-json-guarantee: name=empty_string
// @serverside-json-guarantee: lang=empty_string
// @serverside-json-guarantee: code_challenge=empty_string
// @serverside-json-guarantee: user_uid=empty_string
// @serverside-json-guarantee: outmail_uid=empty_string
// @serverside-json-guarantee: created_at=always_defined
// @serverside-json-guarantee: sent_at=always_defined
// @serverside-json-guarantee: requestor_ip=empty_string
// @serverside-json-guarantee: usertype=empty_string
// @serverside-json-guarantee: app_client_id=empty_string
public class MailOtp
{
	[JsonProperty("uid", Order = 1)]
	public string Uid { get; set; } = "";

	[JsonProperty("email", Order = 2)]
	public string Email { get; set; } = "";

	[JsonProperty("purpose", Order = 3)]
	public string Purpose { get; set; } = "";

	[JsonProperty("name", Order = 4)]
	public string Name { get; set; } = "";

	[JsonProperty("lang", Order = 5)]
	public string Lang { get; set; } = "";

	/// <summary>
	/// Holds the challenge taken from MailOtpLoginRequest. It stays "" when the start request
	/// carried none, as with MailOtpAssociateRequest.
	/// </summary>
	[JsonProperty("code_challenge", Order = 6)]
	public string CodeChallenge { get; set; } = "";

	[JsonProperty("user_uid", Order = 7)]
	public string UserUid { get; set; } = "";

	[JsonProperty("outmail_uid", Order = 8)]
	public string OutmailUid { get; set; } = "";

	[JsonProperty("created_at", Order = 9)]
	public long CreatedAt { get; set; }

	/// <summary>
	/// Kept separate from created_at, so creation and sending each keep their own time. Unlike
	/// OutMail.SentAt, it has no initializer and starts at 0.
	/// </summary>
	[JsonProperty("sent_at", Order = 10)]
	public long SentAt { get; set; }

	[JsonProperty("requestor_ip", Order = 11)]
	public string RequestorIp { get; set; } = "";

	[JsonProperty("usertype", Order = 12)]
	public string Usertype { get; set; } = "";

	[JsonProperty("app_client_id", Order = 13)]
	public string AppClientId { get; set; } = "";
}
