/*
 * Implements the deprecated login client over HTTP. Authenticate posts the username and password
 * to the relative /oauth/token endpoint, parses the reply into an AuthenticateResult and stores it
 * in one field that every ILogin accessor reads. Error replies become HttpRequestException
 * carrying the server's message when one is present. ForgetAuthentication only drops the stored
 * result and sends no request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using lanrovel.shared.ClientServer.Users;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace lanrovel.client.Network
{

    [Obsolete("Use IAuthenticationManager / AuthenticationManager instead.")]
    public class UsersMgrClientImpl : IUsersMgrClient
    {

        private readonly ILogger<UsersMgrClientImpl> _logger;
        private readonly HttpClient _httpClient;
        private AuthenticateResult? _authentication = null;
        /// <summary>
        /// Maps response properties such as User_uid and Access_token to snake_case JSON keys; it
        /// is applied only to successful response bodies, not to the request or to error bodies.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;

        public UsersMgrClientImpl(
            ILogger<UsersMgrClientImpl> logger,
            HttpClient httpClient
        )
        {
            _logger = logger;
            _httpClient = httpClient;

            _serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };
        }

        async Task<bool> IUsersMgrClient.Authenticate((string, string) input)
        {
            // The field is assigned only after the call completes, so an exception leaves any
            // earlier login in place, while a null result clears it.
            _authentication = await AuthenticateAndReturn(input);
            return _authentication != null;
        }

        public async Task<AuthenticateResult?> AuthenticateAndReturn((string, string) input)
        {
            // A relative URI resolves against the HttpClient's BaseAddress, which must be set for
            // PostAsync to succeed.
            var url = new Uri("/oauth/token", UriKind.Relative);
            var jsonString = JsonConvert.SerializeObject(new
            {
                username = input.Item1,
                password = input.Item2
            });
            _logger.LogInformation("↑ POST {Url}", url);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            var authResult = await ReadJsonResponse<AuthenticateResult>(response);
            if (authResult != null)
            {
                _logger.LogInformation("Authenticated with uid: {UserUid}", authResult.User_uid);
            }
            return authResult;
        }

        private async Task<T?> ReadJsonResponse<T>(HttpResponseMessage response)
        {
            // On failure, a JSON object body raises its message value, or the reason phrase if
            // that key is missing. A body that deserializes to null falls through to
            // EnsureSuccessStatusCode, which throws. A body that is not a flat string map makes
            // the deserializer throw instead.
            if (!response.IsSuccessStatusCode)
            {
                var contentString = await response.Content.ReadAsStringAsync();
                var resultRaw = JsonConvert.DeserializeObject<IDictionary<string, string>>(contentString);
                if (resultRaw != null)
                {
                    resultRaw.TryGetValue("message", out var errorMessage);
                    throw new HttpRequestException(errorMessage ?? response.ReasonPhrase, null);
                }
                response.EnsureSuccessStatusCode();
            }

            var contentStringBody = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(contentStringBody, _serializerSettings);
        }

        string ILogin.AccessToken()
        {
            // Callers that are not authenticated get an empty string rather than null, and the
            // other accessors follow the same fallback pattern.
            return _authentication?.Access_token ?? "";
        }

        string ILogin.UserUid()
        {
            return _authentication?.User_uid ?? "";
        }

        string ILogin.Username()
        {
            return _authentication?.Username ?? "";
        }

        bool ILogin.IsAuthenticated()
        {
            return _authentication != null;
        }

        List<string> ILogin.Roles()
        {
            return _authentication?.Roles ?? new List<string>();
        }

        public bool HasRole(string role)
        {
            return _authentication?.Roles?.Contains(role) ?? false;
        }

        void IUsersMgrClient.ForgetAuthentication()
        {
            _authentication = null;
        }
    }
}
