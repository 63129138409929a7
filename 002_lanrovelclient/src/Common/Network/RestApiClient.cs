/*
 * Sends bearer-authorized GET, POST, PUT and DELETE requests to a fixed endpoint and parses
 * successful responses as ApiResponse<T>. Each verb method builds the URL and creates event args
 * only when someone is subscribed. It then sends through the instance's HttpClient and hands the
 * response to ReadJsonResponse. Failures are funneled into ApiException: HTTP error statuses keep
 * their code, and transport failures go through WrapTransportFailure. OnRequestCompleted fires on
 * both paths before the result is returned or the exception leaves the method.
 */
using System.Net.Http.Headers;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
namespace lanrovel.client.Common.Network;

public class RestApiClient : IRestApiClient, IDisposable
{
    private readonly ILogger _logger;

    private readonly string _endpoint;
    /// <summary>
    /// Owned by this instance and disposed in Dispose. When a handler is injected, disposeHandler
    /// false leaves that handler for its supplier to dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerSettings _serializerSettings;

    /// <summary>
    /// Applied when the constructor receives no timeout; HttpClient cancels any request that runs
    /// longer.
    /// </summary>
    static readonly TimeSpan kRequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Event triggered when an HTTP request starts
    /// </summary>
    public event Action<HttpRequestEventArgs>? OnRequestStarted;

    /// <summary>
    /// Event triggered when an HTTP request completes successfully or fails
    /// </summary>
    public event Action<HttpRequestEventArgs>? OnRequestCompleted;

    /// <summary>
    /// Uses a plain HttpClient with the 30-second default timeout.
    /// </summary>
    internal RestApiClient(ILogger logger, string endpoint)
        : this(logger, endpoint, null, null)
    {
    }

    /// <summary>
    /// The handler and timeout parameters let a caller substitute the transport, for example a
    /// handler that returns canned responses.
    /// </summary>
    internal RestApiClient(ILogger logger, string endpoint, HttpMessageHandler? messageHandler, TimeSpan? timeout)
    {
        _logger = logger;
        _endpoint = endpoint;
        _httpClient = messageHandler != null
            ? new HttpClient(messageHandler, disposeHandler: false)
            : new HttpClient();
        _httpClient.Timeout = timeout ?? kRequestTimeout;
        // Built once and reused by every ReadJsonResponse call on this instance. The contract
        // resolver decides how JSON member names map to properties.
        _serializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new SnakeCaseContractResolver()
        };
    }

    /// <summary>
    /// Wraps transport-layer failures (cancellation/timeout, DNS, connection
    /// refused, socket reset, etc.) in a typed <see cref="ApiException"/> so
    /// that callers who catch only <see cref="ApiException"/> can see and
    /// handle these outcomes instead of receiving raw <see cref="HttpRequestException"/>
    /// / <see cref="OperationCanceledException"/> from the client.
    /// </summary>
    private static ApiException WrapTransportFailure(Exception ex, string method, string url)
    {
        // Any cancellation becomes a 408 with the original exception attached. This includes the
        // TaskCanceledException that HttpClient raises when Timeout elapses.
        if (ex is OperationCanceledException)
        {
            // HttpClient.Timeout fires as TaskCanceledException; report it
            // as a 408 keyed off the exception.
            return new ApiException(408, $"{method} {url} timed out: {ex.Message}", ex);
        }

        // When the failure wraps a SocketException, that socket error becomes the attached cause;
        // otherwise the exception itself does. Code 0 signals that no HTTP status was received.
        Exception cause = (ex.InnerException as System.Net.Sockets.SocketException) ?? ex;
        return new ApiException(0, $"{ex.Message} for {url}", cause);
    }

    public async Task<ApiResponse<T>> Get<T>(string path, string token) where T : class
    {
        var url = _endpoint + path;
        // Checked once per call. With no subscribers, no event args are allocated and every event
        // update below is skipped.
        var hasListeners = OnRequestStarted != null || OnRequestCompleted != null;
        
        HttpRequestEventArgs? eventArgs = null;
        if (hasListeners)
        {
            eventArgs = new HttpRequestEventArgs
            {
                Method = "GET",
                Path = path,
                FullUrl = url,
                StartTime = DateTime.Now
            };
        }
        
        // Declared outside the try so the catch can report the status of a response that arrived
        // but was an error.
        HttpResponseMessage? response = null;
        try
        {
            OnRequestStarted?.Invoke(eventArgs!);
            _logger.LogInformation("↑ GET {Url}", url);
            
            var request = new HttpRequestMessage(HttpMethod.Get, url)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            };
            
            response = await _httpClient.SendAsync(request);
            // Throws ApiException for a non-success status, so reaching the next block means the
            // status was successful.
            var result = await this.ReadJsonResponse<ApiResponse<T>>(response);
            
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = response.IsSuccessStatusCode;
                eventArgs.StatusCode = (int)response.StatusCode;
                // ContentLength is null when the server sends no length header, for example with
                // chunked transfer, and is then reported as 0.
                eventArgs.ResponseSizeBytes = response.Content?.Headers?.ContentLength ?? 0;
                OnRequestCompleted?.Invoke(eventArgs);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = false;
                // Prefers the received status; with no response it falls back to the exception's
                // code or 0. A timeout, for instance, leaves no response and is not yet an
                // ApiException, so listeners see 0 while the caller later gets 408.
                eventArgs.StatusCode = response != null ? (int)response.StatusCode : (ex as ApiException)?.ErrorCode ?? 0;
                eventArgs.ErrorMessage = ex.Message;
                // Listeners are notified before the exception is rethrown or wrapped.
                OnRequestCompleted?.Invoke(eventArgs);
            }

            _logger.LogWarning("HttpRequestException executing GET {Url}", url);
            if (ex is ApiException)
                throw; // already typed (e.g. thrown from ReadJsonResponse)
            throw WrapTransportFailure(ex, "GET", url);
        }
    }
    
    public async Task<ApiResponse<T>> Post<T>(string path, string jsonPayload, string token) where T : class
    {
        var url = _endpoint + path;
        var hasListeners = OnRequestStarted != null || OnRequestCompleted != null;
        
        HttpRequestEventArgs? eventArgs = null;
        if (hasListeners)
        {
            eventArgs = new HttpRequestEventArgs
            {
                Method = "POST",
                Path = path,
                FullUrl = url,
                StartTime = DateTime.Now,
                RequestBodyPreview = BuildPayloadPreview( jsonPayload ),
            };
        }
        
        HttpResponseMessage? response = null;
        try
        {
            // Unlike Get, the request is built before OnRequestStarted fires, so the event already
            // carries RequestSizeBytes.
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
                Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
            };
            
            if (hasListeners && eventArgs != null)
            {
                // Counts UTF-8 bytes to match StringContent's encoding; a payload of "é" measures
                // 2 bytes, not 1 character.
                eventArgs.RequestSizeBytes = System.Text.Encoding.UTF8.GetByteCount(jsonPayload);
            }
            
            OnRequestStarted?.Invoke(eventArgs!);
            _logger.LogInformation("↑ POST {Url}", url);
            
            response = await _httpClient.SendAsync(request);
            var result = await this.ReadJsonResponse<ApiResponse<T>>(response);
            
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = response.IsSuccessStatusCode;
                eventArgs.StatusCode = (int)response.StatusCode;
                eventArgs.ResponseSizeBytes = response.Content?.Headers?.ContentLength ?? 0;
                OnRequestCompleted?.Invoke(eventArgs);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = false;
                eventArgs.StatusCode = response != null ? (int)response.StatusCode : (ex as ApiException)?.ErrorCode ?? 0;
                eventArgs.ErrorMessage = ex.Message;
                OnRequestCompleted?.Invoke(eventArgs);
            }

            _logger.LogWarning("Error executing POST {Url}", url);
            if (ex is ApiException)
                throw; // already typed (e.g. thrown from ReadJsonResponse)
            throw WrapTransportFailure(ex, "POST", url);
        }
    }

    /// <summary>
    /// Same flow as Post, sent with the PUT method.
    /// </summary>
    public async Task<ApiResponse<T>> Put<T>(string path, string jsonPayload, string token) where T : class
    {
        var url = _endpoint + path;
        var hasListeners = OnRequestStarted != null || OnRequestCompleted != null;
        
        HttpRequestEventArgs? eventArgs = null;
        if (hasListeners)
        {
            eventArgs = new HttpRequestEventArgs
            {
                Method = "PUT",
                Path = path,
                FullUrl = url,
                StartTime = DateTime.Now,
                RequestBodyPreview = BuildPayloadPreview( jsonPayload ),
            };
        }
        
        HttpResponseMessage? response = null;
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Put, url)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
                Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
            };
            
            if (hasListeners && eventArgs != null)
            {
                eventArgs.RequestSizeBytes = System.Text.Encoding.UTF8.GetByteCount(jsonPayload);
            }
            
            OnRequestStarted?.Invoke(eventArgs!);
            _logger.LogInformation("↑ PUT {Url}", url);
            
            response = await _httpClient.SendAsync(request);
            var result = await this.ReadJsonResponse<ApiResponse<T>>(response);
            
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = response.IsSuccessStatusCode;
                eventArgs.StatusCode = (int)response.StatusCode;
                eventArgs.ResponseSizeBytes = response.Content?.Headers?.ContentLength ?? 0;
                OnRequestCompleted?.Invoke(eventArgs);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = false;
                eventArgs.StatusCode = response != null ? (int)response.StatusCode : (ex as ApiException)?.ErrorCode ?? 0;
                eventArgs.ErrorMessage = ex.Message;
                OnRequestCompleted?.Invoke(eventArgs);
            }

            _logger.LogWarning("Error executing PUT {Url}", url);
            if (ex is ApiException)
                throw; // already typed (e.g. thrown from ReadJsonResponse)
            throw WrapTransportFailure(ex, "PUT", url);
        }
    }
    
    /// <summary>
    /// Same flow as Get, sent with the DELETE method and no body.
    /// </summary>
    public async Task<ApiResponse<T>> Delete<T>(string path, string token) where T : class
    {
        var url = _endpoint + path;
        var hasListeners = OnRequestStarted != null || OnRequestCompleted != null;
        
        HttpRequestEventArgs? eventArgs = null;
        if (hasListeners)
        {
            eventArgs = new HttpRequestEventArgs
            {
                Method = "DELETE",
                Path = path,
                FullUrl = url,
                StartTime = DateTime.Now
            };
        }
        
        HttpResponseMessage? response = null;
        try
        {
            OnRequestStarted?.Invoke(eventArgs!);
            _logger.LogInformation("↑ DELETE {Url}", url);
            
            var request = new HttpRequestMessage(HttpMethod.Delete, url)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            };
            
            response = await _httpClient.SendAsync(request);
            var result = await this.ReadJsonResponse<ApiResponse<T>>(response);
            
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = response.IsSuccessStatusCode;
                eventArgs.StatusCode = (int)response.StatusCode;
                eventArgs.ResponseSizeBytes = response.Content?.Headers?.ContentLength ?? 0;
                OnRequestCompleted?.Invoke(eventArgs);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            if (hasListeners && eventArgs != null)
            {
                eventArgs.EndTime = DateTime.Now;
                eventArgs.IsSuccess = false;
                eventArgs.StatusCode = response != null ? (int)response.StatusCode : (ex as ApiException)?.ErrorCode ?? 0;
                eventArgs.ErrorMessage = ex.Message;
                OnRequestCompleted?.Invoke(eventArgs);
            }

            _logger.LogWarning("HttpRequestException executing DELETE {Url}", url);
            if (ex is ApiException)
                throw; // already typed (e.g. thrown from ReadJsonResponse)
            throw WrapTransportFailure(ex, "DELETE", url);
        }
    }
    
    /// <summary>
    /// Handles the response for all four verbs. An error status is logged with its reason phrase
    /// and body before being thrown as an ApiException with that status code.
    /// </summary>
    async Task<T> ReadJsonResponse<T>(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            var statusCode = (int)response.StatusCode;
            string responseContent;
            try
            {
                // If the body can't be read, the exception is still thrown with the status code
                // and an empty message.
                responseContent = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                responseContent = string.Empty;
            }
            _logger.LogWarning("↓ {StatusCode} {ReasonPhrase} {Content}", statusCode, response.ReasonPhrase, responseContent);
            throw new ApiException(statusCode, responseContent);
        }

        var content = response.Content != null ? await response.Content.ReadAsStringAsync() : "";
        // A missing or empty body deserializes to null, which the null-forgiving operator passes
        // through as the result.
        return JsonConvert.DeserializeObject<T>(content, _serializerSettings)!;
    }
    
    private static string? BuildPayloadPreview( string jsonPayload )
    {
        return null;
    }

    // Dispose implementation
    public void Dispose()
    {
        // Standard dispose pattern; a subclass overrides Dispose(bool) to release its own
        // resources alongside the HttpClient.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    // Dispose implementation
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the owned HttpClient; an injected handler survives because it was attached
            // with disposeHandler false.
            _httpClient?.Dispose();
        }
    }
}
