using System.Text;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.StripeMgr;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace lanrovel.client.Network;

/// <summary>
/// Signed-in Stripe billing REST calls (my-subscription, portal, reactivation checkout) against
/// the InteractionsMgr server. Every verb here takes the caller's bearer JWT.
/// </summary>
public class BillingApiClient
{
  private readonly ILogger<BillingApiClient> _logger;
  private readonly HttpClient _httpClient;

  public BillingApiClient(ILogger<BillingApiClient> logger, UmConfig config)
  {
    _logger = logger;
    // Base address gets a trailing slash so that relative endpoints like
    // "lotgstripe/portal-session" append to any path in the configured URL instead of replacing
    // its last segment.
    _httpClient = new HttpClient
    {
      BaseAddress = new Uri(config.InteractionsMgrUrl + "/"),
      Timeout = TimeSpan.FromSeconds(60)
    };
  }

  /// <summary>
  /// The signed-in JWT subject's subscription state as reported by the server.
  /// </summary>
  public Task<StripeMySubscriptionResponse> GetMySubscriptionAsync(string accessToken) =>
    PostApiWithAuthAsync<StripeMySubscriptionResponse>("lotgstripe/my-subscription",
      new { }, accessToken);

  /// <summary>
  /// Opens a Stripe billing-portal session for the caller's own subscription, returning the
  /// Stripe-hosted URL.
  /// </summary>
  /// <param name="frontendUrl">The return address Stripe sends the customer back to.</param>
  /// <param name="flow">The portal flow to open.</param>
  public Task<StripePortalSessionResponse> CreatePortalSessionAsync(string frontendUrl,
    string flow, string accessToken) =>
    PostApiWithAuthAsync<StripePortalSessionResponse>("lotgstripe/portal-session",
      new StripePortalSessionRequest { FrontendUrl = frontendUrl, Flow = flow }, accessToken);

  /// <summary>
  /// Opens a Stripe Checkout session restarting the caller's own expired subscription, returning
  /// the Stripe-hosted URL.
  /// </summary>
  /// <param name="frontendUrl">The return address Stripe sends the customer back to.</param>
  public Task<StripeCheckoutResponse> CreateReactivationCheckoutAsync(string frontendUrl,
    string accessToken) =>
    PostApiWithAuthAsync<StripeCheckoutResponse>("lotgstripe/reactivate-checkout",
      new StripePortalSessionRequest { FrontendUrl = frontendUrl }, accessToken);

  private async Task<T> PostApiWithAuthAsync<T>(string endpoint, object body,
    string accessToken) where T : class
  {
    string content = SnakeSerializer.Serialize(body);
    var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
    {
      Content = new StringContent(content, Encoding.UTF8, "application/json"),
    };
    // The token is set per request rather than on the shared client, so one instance can serve
    // calls for different callers.
    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
      "Bearer", accessToken);

    _logger.LogInformation("↑ POST {Url} (authenticated)", endpoint);

    HttpResponseMessage response = await _httpClient.SendAsync(request);
    return await ReadApiResponse<T>(response, endpoint);
  }

  private async Task<T> ReadApiResponse<T>(HttpResponseMessage response, string endpoint)
    where T : class
  {
    string content = await response.Content.ReadAsStringAsync();

    // The body is parsed whatever the HTTP status, so an error envelope returned with a 4xx or 5xx
    // still yields the server's own code and message.
    ApiResponse<T>? wrapper = SnakeSerializer.Deserialize<ApiResponse<T>>(content);
    if (wrapper == null)
    {
      // Unreadable envelope (non-JSON even on a 2xx, or empty body): never a verdict.
      throw new ApiException((int)response.StatusCode, $"Null response from {endpoint}")
      {
        ServerVerdict = false,
      };
    }

    // A successful envelope with null data is treated as a failure too, so callers never receive
    // null from these methods.
    if (!wrapper.Success || wrapper.Data == null)
    {
      // A well-formed envelope the server marked unsuccessful is a genuine verdict; its
      // error_code wins over the HTTP status when present.
      throw new ApiException(
        wrapper.ErrorCode != 0 ? wrapper.ErrorCode : (int)response.StatusCode,
        wrapper.ErrorMessage ?? $"Request to {endpoint} failed")
      {
        ServerVerdict = true,
      };
    }

    return wrapper.Data;
  }
}
