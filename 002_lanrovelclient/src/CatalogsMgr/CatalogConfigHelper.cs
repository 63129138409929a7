/*
 * Fetches a Catalogs Manager server's info over HTTP, caches it on a shared singleton, and copies
 * its asset store settings into a client config. SetAssetConfigFromServer calls GetServerInfo.
 * GetServerInfo either returns the cached value or requests "{url}/serverinfo" and parses the
 * reply through ReadJsonResponse. Every failure leaves these methods as an ApiException: HTTP
 * error statuses keep their code, and anything else becomes 500.
 */
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace lanrovel.client.CatalogsMgr;

public class CatalogConfigHelper
{
    /// <summary>
    /// All callers that use Instance share the two cache fields below, so only one server's info is
    /// cached at a time.
    /// </summary>
    public static readonly CatalogConfigHelper Instance = new();
    
    /// <summary>
    /// The URL the cached info belongs to. A request for a different URL bypasses the cache and, on
    /// success, replaces it.
    /// </summary>
    private string? _catalogsMgrUrl;
    private CatalogsMgrServerInfo? _serverInfo;
    
    /// <summary>
    /// Get server info for a Catalogs Manager URL (cached until the server's ValidUntil time)
    /// </summary>
    public async Task<CatalogsMgrServerInfo?> GetServerInfo( string catalogsMgrUrl )
    {
        // Check cache validity
        if (_serverInfo != null && _catalogsMgrUrl == catalogsMgrUrl)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // ValidUntil is compared against Unix seconds. With ValidUntil 1000, a call at second
            // 999 returns the cache, and a call at second 1000 fetches again.
            if (_serverInfo.ValidUntil > now)
            {
                return _serverInfo;
            }
        }
        
        // Fetch from API
        using var httpClient = new HttpClient();
        
        try
        {
            var response = await httpClient.GetAsync($"{catalogsMgrUrl}/serverinfo");
            var apiResponse = await ReadJsonResponse<ApiResponse<CatalogsMgrServerInfo>>(response);
            // A response without Data leaves the previous cache untouched, and the method returns
            // null.
            if (apiResponse?.Data != null)
            {
                // Update cache and URL tracking
                _catalogsMgrUrl = catalogsMgrUrl;
                _serverInfo = apiResponse.Data;
            }
            return apiResponse?.Data;
        }
        catch (ApiException)
        {
            // Re-throw ApiException as-is to preserve original error code
            throw;
        }
        catch ( Exception ex )
        {
            // Covers network and JSON parsing failures. Only ex.Message goes into the new message;
            // the original exception is not attached.
            throw new ApiException( 500, $"Failed to get server info: {ex.Message}" );
        }
    }
    
    /// <summary>
    /// Configure asset store settings from Catalogs Manager server info
    /// </summary>
    public async Task<CatalogsMgrServerInfo?> SetAssetConfigFromServer( CatalogsMgrConfig config )
    {
        try
        {
            // If no data came back, serverInfo is null and the property reads below throw; the
            // general catch then turns that into a 500.
            var serverInfo = await GetServerInfo( config.CatalogsMgrEndpoint );

            // Configure client's asset store settings from server
            config.AssetStoreType = serverInfo.AssetStoreType;
            config.AssetStoreRootFolder = serverInfo.AssetStoreRootFolder;
            config.AssetStoreS3RootUrl = serverInfo.AssetStoreS3RootUrl;

            return serverInfo;
        }
        catch (ApiException)
        {
            // Re-throw ApiException as-is to preserve original error code
            throw;
        }
        catch ( Exception ex )
        {
            throw new ApiException( 500,
                $"Failed to get server info for URL {config.CatalogsMgrEndpoint}: {ex.Message}" );
        }
    }

    static async Task<T?> ReadJsonResponse<T>( HttpResponseMessage response )
    {
        // A non-success status becomes an ApiException carrying the status and the response body.
        // If the body can't be read, the message is empty.
        if( !response.IsSuccessStatusCode )
        {
            var statusCode = (int) response.StatusCode;
            string responseContent;
            try
            {
                responseContent = await response.Content.ReadAsStringAsync();
            }
            catch( Exception )
            {
                responseContent = string.Empty;
            }
            throw new ApiException( statusCode, responseContent );
        }

        var content = response.Content != null ? await response.Content.ReadAsStringAsync() : "";
        var serializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new SnakeCaseContractResolver()
        };

        return JsonConvert.DeserializeObject<T>( content, serializerSettings );
    }
}
