using System;
using System.Net.Http;
using System.Net.Sockets;

namespace lanrovel.shared.ClientServer.Common {
    // Which failures are worth re-asking after a pause: a transport failure (code 0)
    // or a server answering HTTP 408/429/5xx.
    public static class TransientFailure {
        // The code for a call that never produced an HTTP answer.
        public const int TransportFailure = 0;

        public const int RequestTimeout = 408;

        /// <summary>
        /// Code 0 (no HTTP answer), 408, 429 and every code of 500 or above can be tried again. Any
        /// other 4xx cannot.
        /// </summary>
        public static bool IsRetryableStatus(int code) => code switch {
            TransportFailure => true,
            RequestTimeout => true,
            429 => true,
            _ => code >= 500,
        };

        public static bool IsRetryable(Exception ex) {
            // Any kept positive status code decides the answer alone; an outer 400 makes the call
            // non-retryable even if a socket failure sits beneath it.
            int? status = AssetReadError.ExtractStatusCode(ex);
            if (status.HasValue) {
                return IsRetryableStatus(status.Value);
            }
            // No status code: cancellations, timeouts, HTTP and socket failures and
            // transport-failure ApiExceptions along the chain are retryable.
            for (Exception cur = ex; cur != null; cur = cur.InnerException) {
                // OperationCanceledException also covers a cancellation the caller asked for, so
                // that case counts as retryable too.
                if (cur is OperationCanceledException || cur is TimeoutException) {
                    return true;
                }
                if (cur is HttpRequestException || cur is SocketException) {
                    return true;
                }
                // This is reached only when no positive code was found. A -1 code gives false.
                if (cur is ApiException api && api.ErrorCode == TransportFailure) {
                    return true;
                }
            }
            return false;
        }
    }
}
