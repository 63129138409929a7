#nullable enable
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.StripeMgr
{
  /// <summary>
  /// Response: Web-Purchaser service → client
  /// Current Stripe subscription status for the requesting user.
  /// </summary>
  public class StripeMySubscriptionResponse
  {
    /// <summary>
    /// "none" | "active" | "past_due" | "trialing" | "canceled" |
    /// "unpaid" | "incomplete"
    /// </summary>
    [JsonProperty("state", Order = 1)]
    public string State { get; set; } = "none";

    /// <summary>
    /// Empty when State is "none".
    /// </summary>
    [JsonProperty("product_name", Order = 2)]
    public string ProductName { get; set; } = "";

    /// <summary>
    /// Null when there is no subscription. Amount is an integer in the currency's smallest unit.
    /// </summary>
    [JsonProperty("amount", Order = 3)]
    public long? Amount { get; set; }

    [JsonProperty("currency", Order = 4)]
    public string? Currency { get; set; }

    /// <summary>
    /// Unix seconds. Null when no period applies.
    /// </summary>
    [JsonProperty("period_end", Order = 5)]
    public long? PeriodEnd { get; set; }

    /// <summary>
    /// Stripe auto-charges the default payment method periodically while the
    /// subscription is past_due. Populated for all statuses so a UI can
    /// hide its retry-payment button when Stripe's schedule has already
    /// cleared the pending invoice. See
    /// https://docs.stripe.com/billing/subscriptions/overview#retry-logic-and-dunning.
    /// </summary>
    [JsonProperty("next_retry_at", Order = 6)]
    public long? NextRetryAt { get; set; }

    /// <summary>
    /// Default payment method card brand + last 4 digits + expiry month/year.
    /// </summary>
    [JsonProperty("payment_method", Order = 7)]
    public StripePaymentMethodInfo? PaymentMethod { get; set; }

    /// <summary>
    /// Last 10 invoices for this user's customer, newest first. Returned in
    /// follow-up GET (loaded after the status card renders without this field).
    /// </summary>
    [JsonProperty("invoices", Order = 8)]
    public List<StripeInvoiceInfo> Invoices { get; set; } = new List<StripeInvoiceInfo>();
  }

  /// <summary>
  /// Card details from a Stripe PaymentMethod, safe for client display.
  /// </summary>
  public class StripePaymentMethodInfo
  {
    [JsonProperty("brand", Order = 1)]
    public string Brand { get; set; } = "";

    /// <summary>
    /// Only the last four digits are carried, never the full number.
    /// </summary>
    [JsonProperty("last4", Order = 2)]
    public string Last4 { get; set; } = "";

    [JsonProperty("exp_month", Order = 3)]
    public long ExpMonth { get; set; }

    [JsonProperty("exp_year", Order = 4)]
    public long ExpYear { get; set; }
  }

  /// <summary>
  /// Invoice metadata for client display, including a Stripe-hosted PDF URL
  /// (present when invoice_pdf is ready on success; absent while in-flight).
  /// </summary>
  public class StripeInvoiceInfo
  {
    [JsonProperty("created", Order = 1)]
    public long Created { get; set; }

    /// <summary>
    /// Stored in the currency's smallest unit, like Amount above.
    /// </summary>
    [JsonProperty("amount", Order = 2)]
    public long Amount { get; set; }

    [JsonProperty("currency", Order = 3)]
    public string Currency { get; set; } = "";

    [JsonProperty("status", Order = 4)]
    public string Status { get; set; } = ""; // paid, open, uncollectible, void, draft

    /// <summary>
    /// Null while the invoice PDF is not ready.
    /// </summary>
    [JsonProperty("pdf_url", Order = 5)]
    public string? PdfUrl { get; set; }
  }
}
