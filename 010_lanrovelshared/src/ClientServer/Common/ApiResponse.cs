using System;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Common {
    /// <summary>
    /// Represents a standard API response with success flag, error information, and optional data.
    /// </summary>
    /// <typeparam name="T">The type of data being returned (must be a reference type)</typeparam>
    public class ApiResponse<T> where T : class {
        /// <summary>
        /// Identifier for this response.
        /// </summary>
        [JsonProperty(Order = 1)]
        public Guid Guid { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Indicates whether the operation was successful.
        /// </summary>
        [JsonProperty(Order = 2)]
        public bool Success { get; set; }

        /// <summary>
        /// Error code representing the type of error that occurred.
        /// </summary>
        [JsonProperty(Order = 3)]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Human-readable error message describing what went wrong.
        /// </summary>
        [JsonProperty(Order = 4)]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// The response data payload.
        /// </summary>
        [JsonProperty(Order = 5)]
        public T? Data { get; set; }

        /// <summary>
        /// Error code for an unspecified error.
        /// </summary>
        public const int UnspecifiedError = -1;

        /// <summary>
        /// Creates a success response with the provided data.
        /// </summary>
        /// <param name="data">The data to return</param>
        /// <returns>Success ApiResponse</returns>
        public static ApiResponse<T> CreateSuccess(T data) {
            // ErrorCode stays 0 on success, and Guid is a fresh one each time.
            return new ApiResponse<T> {
                Success = true,
                Data = data,
            };
        }

        /// <summary>
        /// Creates an error response with the provided error code and message.
        /// </summary>
        /// <param name="errorCode">The error code</param>
        /// <param name="errorMessage">The error message</param>
        /// <returns>Error ApiResponse</returns>
        public static ApiResponse<T> CreateError(int errorCode, string errorMessage) {
            // Data stays null on an error response.
            return new ApiResponse<T> {
                Success = false,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
            };
        }

        /// <summary>
        /// Converts this response to an ApiException.
        /// Use this when you want to convert the error state back to an exception.
        /// </summary>
        /// <returns>An ApiException with the error code and message, or null if successful</returns>
        public ApiException? ToApiException() {
            // A successful response gives null and never an exception, so callers must check for
            // null.
            if (Success) {
                return null;
            }
            // A null message is replaced with a generic one, so the exception always has text.
            return new ApiException(ErrorCode, ErrorMessage ?? "An error occurred");
        }

        /// <summary>
        /// Returns a string representation of this response.
        /// </summary>
        public override string ToString() {
            return $"ApiResponse: Success={Success}, ErrorCode={ErrorCode}, ErrorMessage={ErrorMessage}, Data={Data}";
        }
    }
}
