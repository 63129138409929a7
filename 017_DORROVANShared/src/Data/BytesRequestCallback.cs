namespace DORROVAN.Shared.Data;

/// <summary>
/// Delegate for handling raw byte asset requests (SVG, PNG, etc.)
/// Called when a RequestSingleAsset request completes (success or failure)
/// </summary>
/// <param name="requestId">Unique identifier for the request</param>
/// <param name="catalogUid">Catalog UID</param>
/// <param name="path">Asset path within the catalog</param>
/// <param name="data">Raw bytes (null if failed)</param>
/// <param name="success">Whether the request was successful</param>
/// <param name="errorMessage">Error message if request failed</param>
public delegate void BytesRequestCallback(string requestId, string catalogUid, string path, byte[]? data, bool success, string? errorMessage = null);
