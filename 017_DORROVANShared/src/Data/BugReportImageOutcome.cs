/*
 * Lists the possible results of handling an image for a bug report.
 */
namespace DORROVAN.Shared.Data;

public enum BugReportImageOutcome
{
    Nothing,
    NotAnImage,
    TooLarge,
    DecodeFailed,
    Attached,
}
