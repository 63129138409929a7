/*
 * Request and response shapes for filing a bug report with the telemetry server: the request
 * carries project, session, app and screen context plus a comment and severity, and the response
 * returns the report id.
 */
using System;

namespace lanrovel.shared.ClientServer.TelemetryServer
{
  public class BugReportRequest
  {
    public string ProjectUid { get; set; } = "";
    public string SessionUid { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public string Comment { get; set; } = "";
    public string Severity { get; set; } = "bug"; // "bug", "feature", "question"
    public string ScreenName { get; set; } = "";
    /// <summary>
    /// Unlike the other fields, this has no default and stays null when unset.
    /// </summary>
    public string ScreenshotDataUrl { get; set; } // data:image/jpeg;base64,...
  }

  public class BugReportResponse
  {
    public string ReportId { get; set; } = "";
  }
}
