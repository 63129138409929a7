/*
 * Contract for a disposable REST client that sends GET, POST, PUT and DELETE requests to a path
 * with a token. Results come back as ApiResponse<T>, and events report when requests start and
 * complete.
 */
using System.Threading.Tasks;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.client.Common.Network
{
    public interface IRestApiClient : System.IDisposable
    {
        event System.Action<HttpRequestEventArgs> OnRequestStarted;
        event System.Action<HttpRequestEventArgs> OnRequestCompleted;
        Task<ApiResponse<T>> Get<T>(string path, string token) where T : class;
        Task<ApiResponse<T>> Post<T>(string path, string jsonPayload, string token) where T : class;
        Task<ApiResponse<T>> Put<T>(string path, string jsonPayload, string token) where T : class;
        Task<ApiResponse<T>> Delete<T>(string path, string token) where T : class;
    }
}
