namespace DORROVAN.Shared.Data;

/// <summary>
/// Delegate for handling structured data asset requests (manifests, headers, etc.)
/// Called when a RequestAssetData request completes (success or failure)
/// </summary>
/// <param name="requestId">Unique identifier for the request</param>
/// <param name="request">Original request parameters</param>
/// <param name="data">Deserialized data (null if failed)</param>
/// <param name="success">Whether the request was successful</param>
/// <param name="errorMessage">Error message if request failed</param>
public delegate void AssetRequestCallback(string requestId, AssetRequest request, object? data, bool success, string? errorMessage = null);
