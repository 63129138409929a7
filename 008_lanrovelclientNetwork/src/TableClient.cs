/*
 * Registers and implements the typed HTTP client behind ITablesMgrApi. AddTablesMgrClient wires
 * TablesMgrApiImpl into dependency injection with a base address and an auth handler in its send
 * pipeline. Each public method builds a relative path and, where needed, a JSON body, then calls
 * Get, Post or Put. These log the request, send it and pass the reply to ReadJsonResponse, which
 * deserializes it into an ApiResponse envelope. A non-success HTTP status surfaces as an
 * ApiException carrying that status, while an HTTP success whose envelope reports failure is
 * turned into an exception by ToApiException in the public method.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.TablesMgr;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace lanrovel.client.Network;

/// <summary>
/// Extension methods for registering Tables Management Client services
/// </summary>
public static class TablesMgrClientServiceExtensions
{
    /// <summary>
    /// Registers the Tables Management client API service
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="endpoint">The base URL for the API endpoint</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddTablesMgrClient(this IServiceCollection services, string endpoint)
    {
        // The handler must be registered before AddHttpMessageHandler resolves it, and TryAdd
        // leaves any existing registration of it in place.
        services.TryAddTransient<AuthHeaderHandler>();
        // Registers TablesMgrApiImpl as a typed client, so each resolved ITablesMgrApi receives an
        // HttpClient configured by this lambda, with AuthHeaderHandler in its send pipeline.
        services.AddHttpClient<ITablesMgrApi, TablesMgrApiImpl>(client =>
            {
                client.BaseAddress = new Uri(endpoint);
            })
            .AddHttpMessageHandler<AuthHeaderHandler>();
        return services;
    }
}

internal class TablesMgrApiImpl : ITablesMgrApi
{
    private readonly ILogger<TablesMgrApiImpl> _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Built once per instance and used only for reading responses, while request bodies go through
    /// SnakeSerializer.
    /// </summary>
    private readonly JsonSerializerSettings _serializerSettings;

    public TablesMgrApiImpl(
        ILogger<TablesMgrApiImpl> logger,
        HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
        _serializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new SnakeCaseContractResolver()
        };
    }

#region ITablesMgrApi members

    public async Task<JoinResponse> CreateTable(TableCreateRequest req)
    {
        var jsonPayload = SnakeSerializer.Serialize(req);
        var response = await Post<JoinResponse>("/tables/new", jsonPayload);
        if (response.Success)
        {
            return (JoinResponse)response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<JoinResponse> NextTable(string tableUid, TableCreateRequest? req = null)
    {
        // With no request, the body is an empty string, which Post still sends with an
        // application/json content type.
        var jsonPayload = req == null ? "" : SnakeSerializer.Serialize(req);
        var response = await Post<JoinResponse>($"/tables/next/{tableUid}", jsonPayload);
        if (response.Success)
        {
            return (JoinResponse)response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<JoinResponse> JoinTable(string tableUid)
    {
        // Join and observe send no body, so the table is identified only by the path.
        var response = await Post<JoinResponse>($"/tables/join/{tableUid}", "");
        if (response.Success)
        {
            return (JoinResponse)response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<JoinResponse> ObserveTable(string tableUid)
    {
        var response = await Post<JoinResponse>($"/tables/observe/{tableUid}", "");
        if (response.Success)
        {
            return (JoinResponse)response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<List<GamePlayer>> SetTableBots(string tableUid, List<AllocatedPlayer> seats)
    {
        // Arguments are checked before any request is made, so a blank uid or a null list fails
        // with an argument exception rather than an ApiException.
        ArgumentException.ThrowIfNullOrWhiteSpace(tableUid);
        ArgumentNullException.ThrowIfNull(seats);

        var jsonPayload = SnakeSerializer.Serialize(new TableBotsRequest
        {
            Seats = seats
        });
        // Escaping keeps the uid a single path segment; for example, "a/b" becomes "a%2Fb".
        var response = await Put<List<GamePlayer>>($"/tables/{Uri.EscapeDataString(tableUid)}/bots", jsonPayload);
        if (response.Success)
        {
            return response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<GameTable> GetTable(string tableUid)
    {
        var response = await Get<GameTable>($"/table/{tableUid}");
        if (response.Success) return response.Data!;
        throw response.ToApiException();
    }

    public async Task<List<GamePlayer>> GetTablePlayers(string tableUid)
    {
        var response = await Get<List<GamePlayer>>($"/tableplayers/{tableUid}");
        if (response.Success) return response.Data!;
        throw response.ToApiException();
    }

    public async Task<PagedList<GameTable>> ListTables(TableQueryParams queryParams)
    {
        // The filter and paging values come entirely from ToQueryString, appended after '?'.
        var response = await Get<PagedList<GameTable>>($"/tables?{queryParams.ToQueryString()}");
        if (response.Success) return response.Data!;
        throw response.ToApiException();
    }

    public async Task<Invitation> InvitePlayer(string inviterUserUid, string inviteeUserUid, string tableUid, string grants = "")
    {
        // Every invitation built here asks to join a table: the table uid becomes its subject, and
        // a null grants argument becomes an empty string.
        var invitation = new Invitation
        {
            Inviter = inviterUserUid,
            Invitee = inviteeUserUid,
            Subject = tableUid,
            Action = "join_table",
            Grants = grants ?? "",
        };

        var jsonPayload = SnakeSerializer.Serialize(invitation);
        var response = await Post<Invitation>("/invitations/new", jsonPayload);
        if (response.Success)
        {
            return response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<PagedList<Invitation>> GetInvitations()
    {
        var response = await Get<PagedList<Invitation>>("/invitations");
        if (response.Success) return response.Data!;
        throw response.ToApiException();
    }

    public async Task<Invitation> AcceptInvitation(string invitationUid)
    {
        // Accept and decline share one PUT endpoint and differ only in the status value sent.
        var jsonPayload = SnakeSerializer.Serialize(new { Status = "accepted" });
        var response = await Put<Invitation>($"/invitation/{invitationUid}", jsonPayload);
        if (response.Success)
        {
            return response.Data!;
        }

        throw response.ToApiException();
    }

    public async Task<Invitation> DeclineInvitation(string invitationUid)
    {
        var jsonPayload = SnakeSerializer.Serialize(new { Status = "declined" });
        var response = await Put<Invitation>($"/invitation/{invitationUid}", jsonPayload);
        if (response.Success)
        {
            return response.Data!;
        }

        throw response.ToApiException();
    }

#endregion

    private async Task<ApiResponse<T>> Get<T>(string path) where T : class
    {
        // The path is relative so that the HttpClient base address supplies the scheme and host.
        var url = new Uri(path, UriKind.Relative);
        try
        {
            _logger.LogInformation("↑ GET {Url}", url);

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            var res = await _httpClient.SendAsync(req);
            return await ReadJsonResponse<ApiResponse<T>>(res);
        }
        catch (System.Exception ex) when (ex is not ApiException)
        {
            // An ApiException from ReadJsonResponse skips this block through the filter, and any
            // other failure is wrapped with the URL appended to its message. When the cause is a
            // socket error, that error's own inner exception, or the socket error itself, becomes
            // the inner exception. Unlike Post and Put, no status code is given.
            _logger.LogWarning("HttpRequestException executing GET {Url}", url);
            if (ex.InnerException is SocketException e1)
            {
                throw new ApiException($"{ex.Message} for {url}", e1.InnerException ?? e1);
            }
            else
            {
                throw new ApiException($"{ex.Message} for {url}");
            }
        }
    }

    private async Task<ApiResponse<T>> Post<T>(string path, string jsonPayload) where T : class
    {
        var url = new Uri(path, UriKind.Relative);
        try
        {
            _logger.LogInformation("↑ POST {Url}\n{Payload}", url, jsonPayload);

            var message = new HttpRequestMessage(HttpMethod.Post, url);
            // The payload is logged in full above, while response bodies are cut to 200 characters
            // in ReadJsonResponse.
            message.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(message);
            return await ReadJsonResponse<ApiResponse<T>>(response);
        }
        catch (System.Exception ex) when (ex is not ApiException)
        {
            _logger.LogWarning("Error executing POST {Url}", url);
            // A non-success status, already an ApiException from ReadJsonResponse, passes through
            // with the server's code; any other failure is rethrown with status 400.
            throw new ApiException(400, ex.Message);
        }
    }

    private async Task<ApiResponse<T>> Put<T>(string path, string jsonPayload) where T : class
    {
        var url = new Uri(path, UriKind.Relative);
        try
        {
            _logger.LogInformation("↑ PUT {Url}\n{Payload}", url, jsonPayload);

            var message = new HttpRequestMessage(HttpMethod.Put, url);
            message.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(message);
            return await ReadJsonResponse<ApiResponse<T>>(response);
        }
        catch (System.Exception ex) when (ex is not ApiException)
        {
            _logger.LogWarning("Error executing PUT {Url}", url);
            // As with POST, the server's status passes through; any other failure is reported as
            // status 400.
            throw new ApiException(400, ex.Message);
        }
    }

    private async Task<T> ReadJsonResponse<T>(HttpResponseMessage response)
    {
        // Reading the body before throwing lets the server's error text travel in the ApiException
        // together with the numeric status, for example 404 with its body.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("↓ {ErrorContent}", errorContent);
            throw new ApiException((int)response.StatusCode, errorContent);
        }

        var content = await response.Content.ReadAsStringAsync();
        // Math.Min keeps Substring in range for short bodies: a 1,500-character body logs its
        // first 200 characters and a 50-character body logs all 50, while the full content is
        // still deserialized.
        var s = content.Substring(0, Math.Min(200, content.Length));
        _logger.LogInformation("↓ {Content}", s);
        // Uses the snake-case resolver set in the constructor, so the keys of the response JSON
        // are matched to model properties through that resolver.
        return JsonConvert.DeserializeObject<T>(content, _serializerSettings)!;
    }
}
