using System;

namespace lanrovel.shared.ClientServer.Common {
    /// <summary>
    /// Classifies a failed read of a catalog asset.
    /// </summary>
    public enum AssetReadErrorKind {
        /// <summary>Nothing was actually requested: no error at all.</summary>
        NoAssetRequested,

        /// <summary>The asset does not exist (HTTP 404).</summary>
        MissingAsset,

        /// <summary>The caller has no access (HTTP 403).</summary>
        NoAccess,

        /// <summary>Anything else.</summary>
        Transient,
    }

    /// <summary>
    /// Pure classification of asset-read failures (404 missing, 403 no-access).
    /// </summary>
    public static class AssetReadError {
        /// <summary>
        /// Walks the exception chain for the HTTP status code carried by <see cref="ApiException"/>.
        /// Returns 404 or 403 as soon as one is found, otherwise the first positive code, or null.
        /// </summary>
        public static int? ExtractStatusCode(Exception ex) {
            // Holds the outermost positive code that is neither 404 nor 403.
            int? firstConcrete = null;
            for (Exception cur = ex; cur != null; cur = cur.InnerException) {
                // Codes of zero or below, including -1 and the transport code 0, are skipped. A
                // chain made only of those gives null.
                if (cur is ApiException api && api.ErrorCode > 0) {
                    // 404/403 are returned the instant they are seen,
                    // even if an outer exception reported another code.
                    if (api.ErrorCode == 404 || api.ErrorCode == 403) {
                        return api.ErrorCode;
                    }
                    // ??= keeps the first code seen. For an outer 500 over an inner 404, this
                    // returns 404; for an outer 500 over an inner 502, it returns 500.
                    firstConcrete ??= api.ErrorCode;
                }
            }
            return firstConcrete;
        }

        /// <summary>
        /// Classifies a failed read from the status code in the exception chain, falling back
        /// to the messages along the chain when no code was kept.
        /// </summary>
        public static AssetReadErrorKind Classify(Exception ex) {
            int? status = ExtractStatusCode(ex);
            if (status == 404) {
                return AssetReadErrorKind.MissingAsset;
            }
            if (status == 403) {
                return AssetReadErrorKind.NoAccess;
            }
            // Any other kept code counts as transient, without looking at the messages.
            if (status.HasValue) {
                return AssetReadErrorKind.Transient;
            }
            // When no code was kept, a message is matched as text. "404" or "not found" is checked
            // before "403" or "forbidden", so a message holding both counts as missing.
            for (Exception cur = ex; cur != null; cur = cur.InnerException) {
                string message = cur.Message;
                if (!string.IsNullOrEmpty(message)) {
                    if (message.Contains("404") || message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0) {
                        return AssetReadErrorKind.MissingAsset;
                    }
                    if (message.Contains("403") || message.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0) {
                        return AssetReadErrorKind.NoAccess;
                    }
                }
            }
            // An empty or null exception chain of messages also ends here.
            return AssetReadErrorKind.Transient;
        }

        /// <summary>
        /// Benign means nothing was actually requested (NoAssetRequested) or the caller has
        /// no access (NoAccess).
        /// </summary>
        public static bool IsBenign(AssetReadErrorKind kind) =>
            kind == AssetReadErrorKind.NoAssetRequested || kind == AssetReadErrorKind.NoAccess;
    }
}
