using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Pure, platform-neutral classification logic for bug-report image attachments.
/// It decides what happened to a picked image; the actual picking and JPEG
/// encoding happen elsewhere, and this type only classifies the outcome of that work.
/// </summary>
public static class BugReportImage
{
    /// <summary>
    /// Source-upload cap for a picked image.
    /// </summary>
    public const long MaxSourceBytes = 20971520; // 20 * 1024 * 1024
    /// <summary>
    /// Must stay equal to MaxSourceBytes divided by 1024 * 1024; the two are not derived from each
    /// other, so changing one cap means changing both.
    /// </summary>
    public const int MaxSourceMegabytes = 20;

    /// <summary>The image types the report form accepts, as a picker filter list.</summary>
    public static readonly IReadOnlyList<string> SupportedContentTypes = new[]
    {
        "image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "image/avif"
    };

    /// <summary>
    /// Prefix on the encoded image attachment. The attachment is a data URL rather than
    /// the raw bytes, so it can travel as text.
    /// </summary>
    public const string EncodedDataUrlPrefix = "data:image/jpeg;base64,";

    /// <summary>
    /// True when the content type string names a supported image type, matched
    /// case-insensitively and allowing for a "; charset" suffix some platforms append.
    /// </summary>
    public static bool IsSupportedContentType(string contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return false;

        // Only the first ';' matters: "Image/PNG ; charset=x" trims to "Image/PNG", which then
        // matches "image/png" because the comparison ignores case.
        string normalized = contentType.Trim();
        int separator = normalized.IndexOf(';');
        if (separator >= 0) normalized = normalized.Substring(0, separator).Trim();

        foreach (string supported in SupportedContentTypes)
        {
            if (string.Equals(normalized, supported, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>True when <paramref name="dataUrl"/> is an encoded image data URL this code produced.</summary>
    public static bool IsEncodedImageDataUrl(string dataUrl)
    {
        // The length check rejects a bare prefix with no payload, so "data:image/jpeg;base64," on
        // its own counts as not encoded.
        return !string.IsNullOrEmpty(dataUrl)
            && dataUrl.StartsWith(EncodedDataUrlPrefix, StringComparison.Ordinal)
            && dataUrl.Length > EncodedDataUrlPrefix.Length;
    }

    /// <summary>
    /// Classifies the outcome of attaching one image, from the picked content type,
    /// its byte size, and the encoded data URL (empty when the re-encode did not
    /// yield one). The content type is checked first, then the source size, then
    /// whether the encoded data URL is usable. <c>Attached</c> means the JPEG
    /// re-encode produced usable bytes.
    /// </summary>
    public static BugReportImageOutcome Classify(string contentType, long byteSize, string encodedDataUrl)
    {
        // Nothing at all means no image was involved.
        if (string.IsNullOrWhiteSpace(contentType) && byteSize <= 0 && string.IsNullOrEmpty(encodedDataUrl))
            return BugReportImageOutcome.Nothing;

        // Order matters: a wrong type wins over a size problem, and a size problem wins over a
        // failed encode, so each input reports only its first failure. A blank type with a nonzero
        // size or a data URL present lands here as NotAnImage.
        if (!IsSupportedContentType(contentType))
            return BugReportImageOutcome.NotAnImage;

        // The limit is inclusive: exactly 20971520 bytes passes, 20971521 is TooLarge. A zero or
        // negative size never trips it.
        if (byteSize > MaxSourceBytes)
            return BugReportImageOutcome.TooLarge;

        if (!IsEncodedImageDataUrl(encodedDataUrl))
            return BugReportImageOutcome.DecodeFailed;

        return BugReportImageOutcome.Attached;
    }

    /// <summary>
    /// The locale key for the error a rejected-or-failed image produces, or null when
    /// the outcome has no error of its own: an attached image is success, and nothing
    /// is not a failure for the image path at all.
    /// </summary>
    public static string ErrorLocaleKey(BugReportImageOutcome outcome)
    {
        // Attached and Nothing both fall to null, as does any outcome added later unless it is
        // listed here.
        return outcome switch
        {
            BugReportImageOutcome.NotAnImage => "bug_report_image_not_an_image",
            BugReportImageOutcome.TooLarge => "bug_report_image_too_large",
            BugReportImageOutcome.DecodeFailed => "bug_report_image_failed",
            _ => null,
        };
    }
}
