using System;

namespace lanrovel.shared.ClientServer.Common {
    /// <summary>
    /// Exception for API errors that can be converted to ApiResponse.
    /// Use this when you need to throw an error but want a clean API boundary.
    /// </summary>
    public class ApiException : Exception {
        /// <summary>
        /// The error code for this exception.
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// True if the server rejected the request on its merits; false if the call merely
        /// failed to complete.
        /// </summary>
        public bool ServerVerdict { get; init; }

        /// <summary>
        /// An optional payload carried with the failure; null when there is none.
        /// </summary>
        public object Payload { get; init; }

        /// <summary>
        /// Initializes a new instance of ApiException with default error code.
        /// </summary>
        public ApiException() : base() {
            // -1 matches ApiResponse's UnspecifiedError, and it is not positive, so
            // AssetReadError.ExtractStatusCode skips it as if no code had been kept.
            ErrorCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of ApiException with a message.
        /// </summary>
        /// <param name="message">The error message</param>
        public ApiException(string message) : base(message) {
            ErrorCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of ApiException with a message and inner exception.
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="innerException">The inner exception</param>
        public ApiException(string message, Exception innerException) : base(message, innerException) {
            ErrorCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of ApiException with error code and message.
        /// </summary>
        /// <param name="errorCode">The error code</param>
        /// <param name="message">The error message</param>
        public ApiException(int errorCode, string message) : base(message) {
            // AssetReadError and TransientFailure read ErrorCode as an HTTP status. Zero means the
            // call never produced an HTTP answer.
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of ApiException with error code, message, and inner exception.
        /// </summary>
        /// <param name="errorCode">The error code</param>
        /// <param name="message">The error message</param>
        /// <param name="innerException">The inner exception</param>
        public ApiException(int errorCode, string message, Exception innerException) : base(message, innerException) {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Converts this exception to an ApiResponse.
        /// Use this at API boundaries to return a consistent response format.
        /// </summary>
        /// <typeparam name="T">The data type for the response</typeparam>
        /// <returns>An ApiResponse with the error code and message</returns>
        public ApiResponse<T> ToApiResponse<T>() where T : class {
            // Only ErrorCode and Message are carried over; ServerVerdict, Payload and the inner
            // exception are lost.
            return ApiResponse<T>.CreateError(ErrorCode, Message);
        }

        /// <summary>
        /// Returns the error code and message.
        /// </summary>
        public override string ToString() {
            // This string leaves out the stack trace and the inner exception.
            return $"ApiException: ErrorCode={ErrorCode}, Message={Message}";
        }
    }
}
