global using DORROVAN.Shared.Data.Subscription;

namespace DORROVAN.Shared.Data.Subscription;

/// <summary>
/// Priority of a library request. Lower values go first: the request manager starts the pending
/// request with the smallest value, and High and above run on the high-priority slots. Low is 3:
/// the background pass of LibraryDataManager loads priorities up to 3 at Low.
/// </summary>
public enum RequestPriority
{
    Critical,
    High,
    Medium,
    Low,
    Background
}
