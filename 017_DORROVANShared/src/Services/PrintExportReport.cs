namespace DORROVAN.Shared.Services;

/// <summary>
/// Counts the outcome of populating DecodedTexture onto print-export card slots.
/// The failure mode of interest: images reach the console as MemoryManaged /
/// Local / Url but slot.DecodedTexture — the only array PrintExport reads — ends
/// up empty for every slot, so the PDF prints backs with no images.
/// </summary>
public sealed class PrintExportReport
{
    /// <summary>TrySetDecodedPixels calls made.</summary>
    public int DecodeAttempts { get; set; }

    /// <summary>Attempts that threw, or where the assignment did not take.</summary>
    public int DecodeFailures { get; set; }

    /// <summary>Slots holding non-empty decoded pixels after the load pass.</summary>
    public int ImagesEmbedded { get; set; }

    /// <summary>Slots that carried an image URL.</summary>
    public int SlotsWithImageUrl { get; set; }

    /// <summary>Slots with an image URL that still lacked decoded pixels (a decode error).</summary>
    public int FailedSlots { get; set; }

    /// <summary>Slots with no resolvable image URL at all (an assignment gap).</summary>
    public int EmptySlots { get; set; }

    /// <summary>Images were expected but none were embedded — the symptom these diagnostics explain.</summary>
    public bool NoImagesEmbedded => ExpectedCount > 0 && ImagesEmbedded == 0;

    /// <summary>Some, but not all, expected images made it in.</summary>
    public bool SomeImagesMissing => !NoImagesEmbedded && MissingCount > 0;

    /// <summary>Expected slots that still lacked decoded pixels after the load pass.</summary>
    public int MissingCount => FailedSlots + EmptySlots;

    /// <summary>Slots the export expected to carry an image.</summary>
    public int ExpectedCount => SlotsWithImageUrl + EmptySlots;

    /// <summary>
    /// The counts are independent setters, so nothing here keeps them consistent; the string is for
    /// log lines and lists every stored counter in fixed order.
    /// </summary>
    public override string ToString() =>
        $"attempts={DecodeAttempts} failures={DecodeFailures} slotsWithUrl={SlotsWithImageUrl} failedSlots={FailedSlots} emptySlots={EmptySlots} embedded={ImagesEmbedded}";
}
