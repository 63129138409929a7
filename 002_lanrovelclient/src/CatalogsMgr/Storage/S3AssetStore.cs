/*
 * Moves assets to and from an HTTP object store under a root URL, sending the asset token as a
 * Bearer header on each request. Uploads, deletes and byte downloads follow the same steps: build
 * the URL from the root and store path, create an HttpRequestEventArgs, raise OnRequestStarted,
 * send, then fill in the outcome and raise OnRequestCompleted once for that event. Failures are
 * turned into ApiException. URI uploads, file downloads and URL access reuse these steps or only
 * build the URL. The store owns and disposes its HttpClient, but an injected message handler stays
 * with its caller.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using lanrovel.client.Common.Network;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.client.CatalogsMgr.Storage
{
    public class S3AssetStore : IAssetStore, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Both constructors assign this field, so the initializer value never survives
        /// construction.
        /// </summary>
        private readonly string _s3Root = "https://s3.p1-dev.assets.example";

        /// <summary>
        /// One client is shared by every call; tokens travel per request, not as default headers.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Listener exceptions from both events are swallowed in the Raise helpers and never reach
        /// the transfer.
        /// </summary>
        public event Action<HttpRequestEventArgs>? OnRequestStarted;
        public event Action<HttpRequestEventArgs>? OnRequestCompleted;


        /// <summary>
        /// Passing no handler makes the store build a plain HttpClient with its own handler, which
        /// it disposes.
        /// </summary>
        public S3AssetStore(ILogger logger, string s3Root) : this(logger, s3Root, null)
        {
        }

        public S3AssetStore(ILogger logger, string s3Root, HttpMessageHandler? messageHandler)
        {
            _logger = logger;
            _s3Root = s3Root?.TrimEnd('/') ?? throw new ApiException(400, "Null s3Root");
            // With disposeHandler false, disposing this store leaves an injected handler usable by
            // whoever supplied it.
            _httpClient = messageHandler != null
                ? new HttpClient(messageHandler, disposeHandler: false)
                : new HttpClient();
            _logger.LogInformation("Using S3AssetStore. S3Root: {S3Root}", _s3Root);
        }

        /// <summary>
        /// Lookup is case-insensitive, so ".PNG" and ".png" both map to image/png.
        /// </summary>
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".json", "application/json" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".webp", "image/webp" },
            { ".svg", "image/svg+xml" },
            { ".txt", "text/plain" },
            { ".xml", "application/xml" },
            { ".html", "text/html" },
            { ".css", "text/css" },
            { ".js", "application/javascript" }
        };

        /// <summary>
        /// The type comes from the store path's extension, not from the source file. For example,
        /// "icons/a.JPG" gives image/jpeg, while "data/blob" or "x.bin" gives
        /// application/octet-stream.
        /// </summary>
        private static string GetContentType(string path)
        {
            string extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension) && MimeTypes.TryGetValue(extension, out string? mimeType))
            {
                return mimeType;
            }
            return "application/octet-stream";
        }

        /// <summary>
        /// Leading slashes are collapsed to one, so "cat/a.json", "/cat/a.json" and "//cat/a.json"
        /// all become root + "/cat/a.json".
        /// </summary>
        private string ConstructUrl(string storePath)
        {
            storePath = storePath.TrimStart('/');
            storePath = "/" + storePath;
            string url = _s3Root + storePath;
            return url;
        }

        /// <summary>
        /// Null path or URL become empty strings for listeners. StartTime is stamped here, just
        /// before the started event is raised.
        /// </summary>
        private static HttpRequestEventArgs CreateRequestEvent(string method, string path, string url = "", long requestSizeBytes = 0)
        {
            return new HttpRequestEventArgs
            {
                Method = method,
                Path = path ?? string.Empty,
                FullUrl = url ?? string.Empty,
                StartTime = DateTime.UtcNow,
                RequestSizeBytes = requestSizeBytes
            };
        }

        private void RaiseRequestStarted(HttpRequestEventArgs evt)
        {
            // The empty catch keeps a listener's exception from failing the upload, delete or
            // download.
            try { OnRequestStarted?.Invoke(evt); } catch { }
        }

        /// <summary>
        /// Setting EndTime here is what the callers' catch blocks check to tell whether completion
        /// was already reported.
        /// </summary>
        private void RaiseRequestCompleted(HttpRequestEventArgs evt, bool isSuccess, int statusCode, long responseBytes, string? errorMessage)
        {
            if (evt == null)
                return;
            evt.EndTime = DateTime.UtcNow;
            evt.IsSuccess = isSuccess;
            evt.StatusCode = statusCode;
            evt.ResponseSizeBytes = responseBytes;
            evt.ErrorMessage = errorMessage;
            try { OnRequestCompleted?.Invoke(evt); } catch { }
        }

        /// <summary>
        /// Content stays null for GET and DELETE. The Bearer header is set on this message, so
        /// concurrent calls with different tokens don't interfere.
        /// </summary>
        private static HttpRequestMessage AuthorizedRequest(HttpMethod method, string url, string assetToken, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, url)
            {
                Content = content,
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", assetToken) }
            };
            return request;
        }

        public async Task PutAsync(FileInfo file, string storePath, string assetToken)
        {
            _logger.LogDebug("PutAsync: {StorePath}", storePath);
            // These argument checks run before the try block, so they raise no events and are not
            // logged as store failures.
            if (file == null)
            {
                throw new ApiException(400, "Null file");
            }
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");

            HttpRequestEventArgs? evt = null;
            string? url = null;
            try
            {
                url = ConstructUrl(storePath);
                // The length is read before the event exists, so a missing source file throws with
                // evt still null. No events are raised, and the catch wraps the error as a 500.
                long fileLength = file.Length;
                evt = CreateRequestEvent("PUT", storePath, url, fileLength);
                RaiseRequestStarted(evt);

                // StreamContent streams the file instead of loading it into memory. Disposing the
                // content closes the file stream.
                using (var content = new StreamContent(file.OpenRead()))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(storePath));
                    using (var request = AuthorizedRequest(HttpMethod.Put, url, assetToken, content))
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        // The size comes from the Content-Length header and is 0 when the header
                        // is absent.
                        long responseBytes = response.Content?.Headers.ContentLength ?? 0L;
                        bool success = response.IsSuccessStatusCode;
                        int status = (int)response.StatusCode;
                        string? errorMessage = null;
                        if (!success)
                        {
                            _logger.LogWarning(
                                "S3 PutAsync File Failed: Response = {Code} {ReasonPhrase}",
                                response.StatusCode, response.ReasonPhrase);
                            errorMessage = $"Failed to PutAsync File to {storePath}: {response.StatusCode} {response.ReasonPhrase}";
                        }

                        // Completion is reported before throwing so listeners see the real status.
                        // The catch then finds EndTime set and does not report a second time.
                        RaiseRequestCompleted(evt, success, status, responseBytes, errorMessage);

                        if (!success)
                        {
                            throw new ApiException(status, errorMessage ?? "Unknown error");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "S3 Failed: {ExceptionType}", ex.GetType().Name);
                // Only exceptions thrown before completion was reported reach this branch, such as
                // a failed send or an unreadable file. They are reported with the ApiException
                // code, or 500 for any other type.
                if (evt != null && evt.EndTime == null)
                {
                    var status = ex is ApiException apiEx ? apiEx.ErrorCode : 500;
                    RaiseRequestCompleted(evt, false, status, 0L, ex.Message);
                }
                // An ApiException is rethrown unchanged, so a 403 from the server stays 403. Other
                // exceptions, such as HttpRequestException or IOException, become 500 with the
                // original as the inner exception.
                if (ex is ApiException)
                    throw;
                throw new ApiException(500, $"Failed to upload file to {storePath} ({ex.GetType().Name}: {ex.Message})", ex);
            }
        }

        /// <summary>
        /// Same flow as the file overload, but the whole payload is already in memory. An empty
        /// array is accepted and uploads a zero-byte object.
        /// </summary>
        public async Task PutAsync(byte[] fileData, string storePath, string assetToken)
        {
            _logger.LogDebug("PutAsync: {StorePath}", storePath);
            if (fileData == null)
                throw new ApiException(400, "Null fileData");
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");

            HttpRequestEventArgs? evt = null;
            string? url = null;
            try
            {
                url = ConstructUrl(storePath);
                // LongLength gives the request size reported to listeners, e.g. 2048 for a 2 KB
                // array.
                long requestByteCount = fileData.LongLength;
                evt = CreateRequestEvent("PUT", storePath, url, requestByteCount);
                RaiseRequestStarted(evt);

                using (var content = new ByteArrayContent(fileData))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(storePath));
                    using (var request = AuthorizedRequest(HttpMethod.Put, url, assetToken, content))
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        long responseBytes = response.Content?.Headers.ContentLength ?? 0L;
                        bool success = response.IsSuccessStatusCode;
                        int status = (int)response.StatusCode;
                        string? errorMessage = null;
                        if (!success) {
                            _logger.LogWarning(
                                "S3 PutAsync Bytes Failed: Response = {Code} {ReasonPhrase}",
                                response.StatusCode, response.ReasonPhrase);
                            errorMessage = $"Failed to PutAsync Bytes to {storePath}: {response.StatusCode} {response.ReasonPhrase}";
                        }

                        RaiseRequestCompleted(evt, success, status, responseBytes, errorMessage);

                        if (!success)
                        {
                            throw new ApiException(status, errorMessage ?? "Unknown error");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "S3 Failed: {ExceptionType}", ex.GetType().Name);
                if (evt != null && evt.EndTime == null)
                {
                    var status = ex is ApiException apiEx ? apiEx.ErrorCode : 500;
                    RaiseRequestCompleted(evt, false, status, 0L, ex.Message);
                }
                if (ex is ApiException)
                    throw;
                throw new ApiException(500, $"Failed to upload file data to {storePath} ({ex.GetType().Name}: {ex.Message})", ex);
            }
        }

        public async Task PutUriAsync(Uri uri, string storePath, string assetToken)
        {
            _logger.LogDebug("PutUriAsync: {StorePath}", storePath);
            if (uri == null)
                throw new ApiException(400, "Null uri");
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");
            // Download the file from the URI and upload it to S3
            try
            {
                // The download uses GetAsync, so the asset token is not sent to the source URI.
                // The download itself raises no events; only the upload inside PutAsync does.
                var response = await _httpClient.GetAsync(uri);
                if (!response.IsSuccessStatusCode)
                {
                    throw new ApiException((int)response.StatusCode, $"Failed to download file from URI: {uri}");
                }
                // The whole source body is buffered in memory before the upload starts.
                var fileData = await response.Content.ReadAsByteArrayAsync();
                await PutAsync(fileData, storePath, assetToken);
            }
            catch (Exception ex)
            {
                // Every failure, including ApiExceptions from the download or the upload, is
                // rewrapped as 500 with the original as the inner exception. A 404 from the source
                // therefore surfaces as 500 with an inner 404.
                throw new ApiException(500, $"Failed to download or upload file from URI: {uri}", ex);
            }
        }

        /// <summary>
        /// Same event and error flow as the uploads, with a request size of 0. Unlike the uploads,
        /// a failed response is not logged as a warning.
        /// </summary>
        public async Task DeleteAsync(string storePath, string assetToken)
        {
            _logger.LogDebug("DeleteAsync: {StorePath}", storePath);
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");

            HttpRequestEventArgs? evt = null;
            string? url = null;
            try
            {
                url = ConstructUrl(storePath);
                evt = CreateRequestEvent("DELETE", storePath, url, 0L);
                RaiseRequestStarted(evt);

                using (var request = AuthorizedRequest(HttpMethod.Delete, url, assetToken))
                using (var response = await _httpClient.SendAsync(request))
                {
                    long responseBytes = response.Content?.Headers.ContentLength ?? 0L;
                    bool success = response.IsSuccessStatusCode;
                    int status = (int)response.StatusCode;
                    string? errorMessage = null;
                    if (!success)
                    {
                        errorMessage = $"Failed to delete file from {storePath}: {response.StatusCode} {response.ReasonPhrase}";
                    }

                    RaiseRequestCompleted(evt, success, status, responseBytes, errorMessage);

                    if (!success)
                    {
                        throw new ApiException(status, errorMessage ?? "Unknown error");
                    }
                }
            }
            catch (Exception ex)
            {
                if (evt != null && evt.EndTime == null)
                {
                    var status = ex is ApiException apiEx ? apiEx.ErrorCode : 500;
                    RaiseRequestCompleted(evt, false, status, 0L, ex.Message);
                }
                if (ex is ApiException)
                    throw;
                throw new ApiException(500, "Failed to delete file from " + storePath, ex);
            }
        }

        public async Task<byte[]> GetAsBytesAsync(string storePath, string assetToken)
        {
            _logger.LogDebug("GetAsBytesAsync: {StorePath}", storePath);
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");

            HttpRequestEventArgs? evt = null;
            string? url = null;
            try
            {
                url = ConstructUrl(storePath);
                evt = CreateRequestEvent("GET", storePath, url, 0L);
                RaiseRequestStarted(evt);

                using (var request = AuthorizedRequest(HttpMethod.Get, url, assetToken))
                using (var response = await _httpClient.SendAsync(request))
                {
                    // The body is read before the status is checked, so an error body counts
                    // toward the reported size. For example, a 404 with a 120-byte error document
                    // reports 120 bytes and then throws ApiException(404).
                    var data = await response.Content.ReadAsByteArrayAsync();

                    // Unlike the uploads, the size is the actual byte count read, not the
                    // Content-Length header.
                    long responseBytes = data.LongLength;
                    bool success = response.IsSuccessStatusCode;
                    int status = (int)response.StatusCode;
                    string? errorMessage = null;
                    if (!success)
                    {
                        errorMessage = $"Failed to retrieve file from {storePath}: {response.StatusCode} {response.ReasonPhrase}";
                    }

                    RaiseRequestCompleted(evt, success, status, responseBytes, errorMessage);

                    if (!success)
                    {
                        throw new ApiException(status, errorMessage ?? "Unknown error");
                    }

                    // Data is returned only after a success status; on failure the body read above
                    // is discarded.
                    return data;
                }
            }
            catch (Exception ex)
            {
                if (evt != null && evt.EndTime == null)
                {
                    var status = ex is ApiException apiEx ? apiEx.ErrorCode : 500;
                    RaiseRequestCompleted(evt, false, status, 0L, ex.Message);
                }
                if (ex is ApiException)
                    throw;
                throw new ApiException(500, "Failed to retrieve file from " + storePath, ex);
            }
        }

        public async Task<FileInfo> GetAsFileAsync(string storePath, string assetToken)
        {
            _logger.LogDebug("GetAsFileAsync: {StorePath}", storePath);
            // GetTempFileName creates an empty file on disk, which the download then overwrites.
            // The returned file belongs to the caller.
            var tempFile = new FileInfo(Path.GetTempFileName());
            return await GetAsFileAsync(storePath, assetToken, tempFile);
        }

        public async Task<FileInfo> GetAsFileAsync(string storePath, string assetToken, FileInfo destinationFile)
        {
            _logger.LogDebug("GetAsFileAsync: {StorePath}", storePath);
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");

            try
            {
                // GetAsBytesAsync raises the request events and reports status, so this overload
                // adds none of its own.
                var data = await GetAsBytesAsync(storePath, assetToken);
                // WriteAllBytes replaces any existing content of the destination. An IO failure
                // here is wrapped as 500, while download ApiExceptions pass through unchanged.
                File.WriteAllBytes(destinationFile.FullName, data);
                return destinationFile;
            }
            catch (Exception ex)
            {
                if (ex is ApiException)
                    throw;
                throw new ApiException(500, "Failed to retrieve file from " + storePath, ex);
            }
        }

        /// <summary>
        /// No request is made: the caller receives the built URL and the same token to send as a
        /// Bearer header itself.
        /// </summary>
        public async Task<UrlAccess> GetAsUrlAccessAsync(string storePath, string assetToken)
        {
            _logger.LogDebug("GetAsUrlAccessAsync: {StorePath}", storePath);
            if (string.IsNullOrEmpty(storePath))
                throw new ApiException(400, "StorePath cannot be null or empty");
            if (string.IsNullOrEmpty(assetToken))
                throw new ApiException(400, "AssetToken cannot be null or empty");

            try
            {
                string url = ConstructUrl(storePath);
                return new UrlAccess
                {
                    Url = url,
                    AssetToken = assetToken
                };
            }
            catch (Exception ex)
            {
                if (ex is ApiException)
                    throw;
                throw new ApiException(500, "Failed to get URL access for " + storePath, ex);
            }
        }

        /// <summary>
        /// Only the HttpClient is disposed; an injected handler and any event subscriptions are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
