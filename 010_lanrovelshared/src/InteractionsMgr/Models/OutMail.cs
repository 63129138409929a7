/*
 * Records one outgoing email: type, recipient, the address actually sent to, subject, body,
 * language, delivery provider and its message id, requester IP, status and send time. Unlike the
 * other models here, it stamps SentAt with the clock when the object is constructed.
 */
namespace lanrovel.shared.InteractionsMgr.Models;

using System;
using Newtonsoft.Json;

// @serverside-json-guarantee: uid=empty_string
// @serverside-json-guarantee: type=empty_string
// @serverside-json-guarantee: to_email=empty_string
// @serverside-json-guarantee: to_name=empty_string
// @serverside-json-guarantee: sent_to_email=empty_string
// @serverside-json-guarantee: subject=empty_string
// @serverside-json-guarantee: text_body=empty_string
// @serverside-json-guarantee: language=empty_string
// @serverside-json-guarantee: provider=empty_string
// @serverside-json-guarantee: provider_message_id=empty_string
// @serverside-json-guarantee: requestor_ip=empty_string
// @serverside-json-guarantee: status=empty_string
// @serverside-json-guarantee: sent_at=always_defined
public class OutMail
{
	[JsonProperty("uid", Order = 1)]
	public string Uid { get; set; } = "";

	[JsonProperty("type", Order = 2)]
	public string Type { get; set; } = "";

	[JsonProperty("to_email", Order = 3)]
	public string ToEmail { get; set; } = "";

	/// <summary>
	/// Shares Order 3 with to_email, so Order alone does not decide which of the two keys is
	/// written first.
	/// </summary>
	[JsonProperty("to_name", Order = 3)]
	public string ToName { get; set; } = "";

	[JsonProperty("sent_to_email", Order = 4)]
	public string SentToEmail { get; set; } = "";

	[JsonProperty("subject", Order = 5)]
	public string Subject { get; set; } = "";

	[JsonProperty("text_body", Order = 6)]
	public string TextBody { get; set; } = "";

	[JsonProperty("language", Order = 7)]
	public string Language { get; set; } = "";

	[JsonProperty("provider", Order = 8)]
	public string Provider { get; set; } = "";

	[JsonProperty("provider_message_id", Order = 9)]
	public string ProviderMessageId { get; set; } = "";

	[JsonProperty("requestor_ip", Order = 10)]
	public string RequestorIp { get; set; } = "";

	[JsonProperty("status", Order = 11)]
	public string Status { get; set; } = "";

	/// <summary>
	/// The initializer runs on every construction, including Newtonsoft deserialization. An
	/// incoming object without sent_at therefore keeps the Unix time in seconds at which it was
	/// built rather than 0, while a sent_at present in the JSON overwrites it.
	/// </summary>
	[JsonProperty("sent_at", Order = 12)]
	public long SentAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
