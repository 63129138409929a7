namespace DORROVAN.Shared.Services;

/// <summary>
/// Outcome of asking for a mail code to <i>change</i> login details. Carries the
/// parameters a form needs to show a remaining-validity countdown and to gate the
/// resend action.
/// </summary>
public class MailOtpChangeInfo
{
    /// <summary>Minutes until the issued code expires.</summary>
    public int ValidMinutes { get; set; }
    /// <summary>Seconds the client should wait before allowing another send.</summary>
    public int ResendIntervalSeconds { get; set; }
}
