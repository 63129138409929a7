namespace DORROVAN.Shared.Data.Cache;

/// <summary>
/// Cache tier a record belongs in by its recency and use (CacheRecord.GetRecommendedLayer).
/// </summary>
public enum CacheLayer
{
    Hot,
    Warm,
    Cold
}
