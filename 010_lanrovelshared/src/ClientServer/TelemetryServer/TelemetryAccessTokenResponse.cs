/*
 * A user's telemetry access token with its ValidUntil expiry, two CDN URLs, and test and verbose
 * flags that both default to false.
 */
namespace lanrovel.shared.ClientServer.TelemetryServer
{
  public class TelemetryAccessTokenResponse
  {
    public string Token { get; set; } = "";
    public long ValidUntil { get; set; }
    public string UserUid { get; set; } = "";
    public string CdnUrl { get; set; } = "";
    public string DebugCdnUrl { get; set; } = "";
    public bool IsTest { get; set; } = false;
    public bool VerboseAllowed { get; set; } = false;
  }
}
