using Microsoft.Extensions.AI;

namespace lanrovel.shared.BGUI;

/// <summary>
/// One chat turn's token usage, split into four buckets: input, output, cache reads and
/// cache writes. Cache reads/writes are taken from <see cref="UsageDetails.AdditionalCounts"/>
/// keyed "cacheReadInputTokens"/"cacheWriteInputTokens".
/// </summary>
public readonly record struct AiTokenUsage(
    long InputTokens,
    long OutputTokens,
    long CacheReadInputTokens,
    long CacheWriteInputTokens)
{
    /// <summary>The all-zero usage.</summary>
    public static AiTokenUsage Zero => new(0, 0, 0, 0);

    /// <summary>No usage at all.</summary>
    public bool IsEmpty => InputTokens == 0 && OutputTokens == 0
        && CacheReadInputTokens == 0 && CacheWriteInputTokens == 0;

    /// <summary>
    /// Adds bucket by bucket, for example (10,5,2,0) + (3,1,0,4) = (13,6,2,4); sums use long, so
    /// many turns can be added up.
    /// </summary>
    public static AiTokenUsage operator +(AiTokenUsage a, AiTokenUsage b) => new(
        a.InputTokens + b.InputTokens,
        a.OutputTokens + b.OutputTokens,
        a.CacheReadInputTokens + b.CacheReadInputTokens,
        a.CacheWriteInputTokens + b.CacheWriteInputTokens);

    /// <summary>
    /// Everything the provider handled: the four buckets summed.
    /// </summary>
    public long TotalTokens => InputTokens + OutputTokens
        + CacheReadInputTokens + CacheWriteInputTokens;

    /// <summary>
    /// Tokens in the whole prompt (fresh + cached reads + cache writes).
    /// </summary>
    public long PromptTokens => InputTokens
        + CacheReadInputTokens + CacheWriteInputTokens;

    /// <summary>Cache-read token count's key in <see cref="UsageDetails.AdditionalCounts"/>.</summary>
    public const string CacheReadKey = "cacheReadInputTokens";

    /// <summary>Cache-write token count's key in <see cref="UsageDetails.AdditionalCounts"/>.</summary>
    public const string CacheWriteKey = "cacheWriteInputTokens";

    /// <summary>Splits one turn's usage details into the four buckets (null → all zero).</summary>
    public static AiTokenUsage FromDetails(UsageDetails? details)
    {
        // Missing details count as no usage instead of throwing, so callers can add the result
        // straight into a running total.
        if (details == null)
            return Zero;
        // Absent input or output counts become 0; cache counts come from AdditionalCounts under
        // CacheReadKey and CacheWriteKey.
        return new AiTokenUsage(
            details.InputTokenCount ?? 0,
            details.OutputTokenCount ?? 0,
            AdditionalCount(details, CacheReadKey),
            AdditionalCount(details, CacheWriteKey));
    }

    /// <summary>
    /// A null dictionary or a missing key both give 0, so providers without cache counts still
    /// parse.
    /// </summary>
    private static long AdditionalCount(UsageDetails details, string key)
        => details.AdditionalCounts != null && details.AdditionalCounts.TryGetValue(key, out var count)
            ? count : 0;

    /// <summary>The usage detail text for telemetry traces.</summary>
    public string ToTelemetryDetail()
        => $"in={InputTokens},out={OutputTokens}," +
           $"cacheRead={CacheReadInputTokens},cacheWrite={CacheWriteInputTokens}";
}
