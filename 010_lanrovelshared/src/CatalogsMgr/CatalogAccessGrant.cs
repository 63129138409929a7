using System;
using System.Collections.Generic;
using lanrovel.shared.ClientServer;

namespace lanrovel.shared.CatalogsMgr {

    /// <summary>
    /// The grants one issuer hands out, serialized with a version number.
    /// </summary>
    public class CatalogAccessGrants {
        public readonly string IssuerUserId;
        public readonly List<CatalogAccessGrant> Grants = new List<CatalogAccessGrant>();

        public CatalogAccessGrants(string issuerUserId) {
            IssuerUserId = issuerUserId;
        }

        public void AddGrant(CatalogAccessGrant grant) {
            Grants.Add(grant);
        }

        public string Serialize() {
            // The version number V is written alongside the data so that Deserialize can choose
            // the reader for it.
            return SnakeSerializer.Serialize(new { V = 1, IssuerUserId, Grants });
        }

        /// <summary>
        /// Deserialize first reads only V, then the full body for that version. A null, empty or
        /// unknown-version input throws InvalidOperationException.
        /// </summary>
        public static CatalogAccessGrants Deserialize(string json) {
            if (string.IsNullOrEmpty(json)) {
                throw new InvalidOperationException("Empty CatalogAccessGrants.");
            }
            VersionInfo versionInfo = SnakeSerializer.Deserialize<VersionInfo>(json)
                ?? throw new InvalidOperationException("Invalid CatalogAccessGrants version.");
            if (versionInfo.V == 1) {
                return DeserializeV1(json);
            }
            throw new InvalidOperationException($"Unsupported CatalogAccessGrants version: {versionInfo.V}");
        }

        private static CatalogAccessGrants DeserializeV1(string json) {
            SerializedGrantsV1 serialized = SnakeSerializer.Deserialize<SerializedGrantsV1>(json);
            CatalogAccessGrants result = new CatalogAccessGrants(serialized.IssuerUserId);
            // Grants that are missing in the JSON give an empty list, never null.
            if (serialized.Grants != null) {
                foreach (CatalogAccessGrant grant in serialized.Grants) {
                    result.AddGrant(grant);
                }
            }
            return result;
        }

        private class VersionInfo {
            public int V { get; set; }
        }

        private class SerializedGrantsV1 {
            public int V { get; set; }

            public List<CatalogAccessGrant> Grants { get; set; }

            public string IssuerUserId { get; set; } = "";
        }
    }

    /// <summary>
    /// A signed grant giving a level of access to ONE catalog.
    /// </summary>
    public class CatalogAccessGrant {

        public string CatalogType { get; set; } = "";

        public string CatalogUid { get; set; } = "";

        public string AccessLevel { get; set; } = "ro";

        // The grant's expiry.
        public long ValidUntil;

        public string GrantToken { get; set; } = "";

        public CatalogAccessGrant() { }
    }

    /// <summary>
    /// A token giving access to the assets of ONE catalog.
    /// </summary>
    public class CatalogAssetToken {

        public string AccessLevel { get; set; } = "ro";

        public string StoreFolder { get; set; } = "";

        public string AssetToken { get; set; } = "";

        // The token's expiry in Unix seconds; defaults to fifteen minutes from now.
        public long ValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900;

        public CatalogAssetToken() { }
    }

    // One item of a token batch request.
    public class CatalogAssetTokenRequestItem {
        public string Uid { get; set; } = "";

        public string AccessLevel { get; set; } = "ro";

        /// <summary>
        /// Grant has no default and may be null.
        /// </summary>
        public string Grant { get; set; }
    }

    // The whole batch as it is sent.
    public class CatalogAssetTokenBatchRequest {
        public List<CatalogAssetTokenRequestItem> Items { get; set; } = new();
    }

    // One item of the batch response.
    public class CatalogAssetTokenResult {
        public string Uid { get; set; } = "";

        public string AccessLevel { get; set; } = "ro";

        public CatalogAssetToken Token { get; set; }

        /// <summary>
        /// Each result carries either a Token or an error code and message, so one item can fail
        /// without failing the whole batch.
        /// </summary>
        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    // The whole batch as it was answered.
    public class CatalogAssetTokenBatchResponse {
        public List<CatalogAssetTokenResult> Results { get; set; } = new();
    }
}
