namespace lanrovel.client.Common.Network;

/// <summary>
/// Provides data for HTTP request events, including timing and outcome information
/// </summary>
public class HttpRequestEventArgs
{
    /// <summary>
    /// Start time of the request
    /// </summary>
    public DateTime StartTime { get; set; }
    
    /// <summary>
    /// End time of the request (null if still in progress)
    /// </summary>
    public DateTime? EndTime { get; set; }
    
    /// <summary>
    /// Duration of the request
    /// </summary>
    public TimeSpan Duration => EndTime.HasValue ? EndTime.Value - StartTime : TimeSpan.Zero;
    
    /// <summary>
    /// Whether the request succeeded
    /// </summary>
    public bool IsSuccess { get; set; }
    
    /// <summary>
    /// HTTP status code (0 if request failed before getting response)
    /// </summary>
    public int StatusCode { get; set; }
    
    /// <summary>
    /// HTTP method (GET, POST, PUT, DELETE)
    /// </summary>
    public string Method { get; set; } = "";
    
    /// <summary>
    /// Request path
    /// </summary>
    public string Path { get; set; } = "";
    
    /// <summary>
    /// Full request URL
    /// </summary>
    public string FullUrl { get; set; } = "";
    
    /// <summary>
    /// Size of response content in bytes (0 if not available)
    /// </summary>
    public long ResponseSizeBytes { get; set; }
    
    /// <summary>
    /// Size of request payload in bytes (0 if not available)
    /// </summary>
    public long RequestSizeBytes { get; set; }
    
    /// <summary>
    /// Error message if request failed
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Whether this is a write operation (POST, PUT, DELETE)
    /// </summary>
    public bool IsWriteMethod => Method == "POST" || Method == "PUT" || Method == "PATCH" || Method == "DELETE";

    /// <summary>
    /// Built by the client's preview helper, which currently returns null, so listeners should
    /// expect this to be empty.
    /// </summary>
    public string? RequestBodyPreview { get; set; }

}
