namespace DORROVAN.Shared.Data;

/// <summary>
/// None is zero, so an unset jitter level reads as None.
/// </summary>
public enum CardJitterLevel
{
    None,
    Low,
    Medium,
    High,
}
