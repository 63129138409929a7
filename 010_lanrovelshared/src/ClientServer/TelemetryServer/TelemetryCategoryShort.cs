namespace lanrovel.shared.ClientServer.TelemetryServer
{
  /// <summary>
  /// Short-name constants for telemetry categories exchanged over the wire.
  /// Back the 'reg' | 'mng' | 'tst' | 'svc' literal union used by IngestBundle.
  /// Also mirrored in ts-frontend/src/shared/client_server/TelemetryServer/TelemetryCategoryShort.ts.
  /// </summary>
  public static class TelemetryCategoryShort
  {
    public const string Regular = "reg";
    public const string Managed = "mng";
    public const string Test    = "tst";
    public const string Service = "svc";

    /// <summary>
    /// Maps the full category string from TelemetryCategory to its short wire form.
    /// Unknown categories fall back to Regular.
    /// </summary>
    public static string FromCategory(string category)
    {
      // The match is exact and case-sensitive, so "Test" maps to Regular.
      switch (category)
      {
        case "regular": return Regular;
        case "managed": return Managed;
        case "test":    return Test;
        case "service": return Service;
        // Unknown or null categories are counted as Regular, never dropped.
        default:        return Regular;
      }
    }

    /// <summary>True if the given short form denotes a test-category bundle.</summary>
    public static bool IsTest(string shortCategory) => shortCategory == Test;
  }
}
