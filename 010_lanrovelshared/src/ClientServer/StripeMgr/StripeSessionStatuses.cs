namespace lanrovel.shared.ClientServer.StripeMgr
{
  public static class StripeSessionStatuses
  {
    /// <summary>
    /// Values follow Stripe Checkout Session status strings.
    /// </summary>
    public const string Open = "open";       // Checkout Session is still open
    public const string Complete = "complete";   // Checkout Session has been successfully completed
    public const string Expired = "expired";    // Checkout Session has expired.

    public static readonly string[] All = new string[] { Open, Complete, Expired };
  }
}
