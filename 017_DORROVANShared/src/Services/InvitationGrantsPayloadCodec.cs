namespace DORROVAN.Shared.Services;

/// <summary>
/// Encodes/decodes the magic-link queryObject.data envelope that carries
/// per-project membership grants PLUS (optionally) an inline project-switch
/// hint. Server is a dumb passthrough: it stores + redistributes queryObject
/// verbatim, so we own both sides of this shape.
///
/// Grants-only payloads (zero switch fields) serialize to the legacy bare
/// grants string with no wrapper — server-side dedup and the on-disk
/// _magic_link_queue record shape stay byte-identical to today.
///
/// Switch-bearing payloads wrap in
/// { "v":1, "grants":"&lt;existing grants string&gt;", "projectUid":"…", "playfieldAssetPath":"…", "ruleEngineUid":"…", "ruleEngineName":"…" }
/// and are decoded by the launching host (VPlayerService / BGUCworker) before
/// the grants are seeded or any cloud_session_set_project fires.
/// </summary>
public static class InvitationGrantsPayloadCodec
{
    /// <summary>
    /// Field names are the wire keys read back in TryDecode; renaming one breaks decoding.
    /// </summary>
    private sealed class Payload
    {
        /// <summary>
        /// Always written, so TryDecode can find the v discriminator.
        /// </summary>
        public int v = 1;
        /// <summary>
        /// Holds the bare grants string nested as a string, not as parsed JSON.
        /// </summary>
        public string grants;
        public string projectUid;
        public string playfieldAssetPath;
        public string ruleEngineUid;
        /// <summary>
        /// Null switch fields are still serialized under default settings, so the keys are present.
        /// </summary>
        public string ruleEngineName;
    }

    /// <summary>
    /// Encode the grants string + optional switch hint. When every switch
    /// field is empty the input is returned unchanged (legacy bare grants
    /// string); otherwise it's wrapped.
    /// </summary>
    public static string Encode(
        string serializedGrants,
        string projectUid,
        string playfieldAssetPath,
        string ruleEngineUid,
        string ruleEngineName)
    {
        // All four switch fields must be empty for the bare shape; any one set forces the wrapper.
        if (string.IsNullOrEmpty(projectUid) &&
            string.IsNullOrEmpty(playfieldAssetPath) &&
            string.IsNullOrEmpty(ruleEngineUid) &&
            string.IsNullOrEmpty(ruleEngineName))
        {
            // No switch info → preserve the legacy bare shape so cross-version
            // invites redeem correctly and server-side dedup is unchanged.
            return serializedGrants ?? "";
        }

        // Null grants become empty so the wrapper always has a string.
        var payload = new Payload
        {
            grants = serializedGrants ?? "",
            projectUid = projectUid,
            playfieldAssetPath = playfieldAssetPath,
            ruleEngineUid = ruleEngineUid,
            ruleEngineName = ruleEngineName,
        };
        // Default Newtonsoft settings, so nulls are written as JSON null and the keys exist.
        return Newtonsoft.Json.JsonConvert.SerializeObject(payload);
    }

    /// <summary>
    /// Try to decode the data string. Always returns the grants string the
    /// existing pipeline ingests; out-params are populated when an inline
    /// switch payload is present.
    ///
    /// Recognizes the wrapper only when the JSON body parses and carries the
    /// `v` discriminator AND at least one switch field; otherwise treats the
    /// whole string as a bare grants payload (V-code envelopes survive
    /// untouched).
    /// </summary>
    public static bool TryDecode(
        string grantsOrPayload,
        out string serializedGrants,
        out string projectUid,
        out string playfieldAssetPath,
        out string ruleEngineUid,
        out string ruleEngineName)
    {
        // Out values default to the input as bare grants, so a false result still hands back
        // usable grants.
        serializedGrants = grantsOrPayload ?? "";
        // Switch fields stay null unless the wrapper is recognised.
        projectUid = null;
        playfieldAssetPath = null;
        ruleEngineUid = null;
        ruleEngineName = null;

        // Null or empty input yields empty grants and false.
        if (string.IsNullOrEmpty(grantsOrPayload))
            return false;

        // Parse throws for any non-object text, which is how bare grants are told apart.
        try
        {
            // JObject.Parse rejects arrays and scalars too, so only an object body can match.
            var obj = Newtonsoft.Json.Linq.JObject.Parse(grantsOrPayload);
            // A JSON object without v is treated as bare grants.
            if (obj == null || obj["v"] == null) return false;

            // v discriminator without any switch field is treated as bare —
            // a grants string can't naturally collide with a JSON object body,
            // but defense in depth keeps the contract narrow.
            if (obj["projectUid"] == null &&
                obj["playfieldAssetPath"] == null &&
                obj["ruleEngineUid"] == null &&
                obj["ruleEngineName"] == null)
                return false;

            // A missing grants key gives empty grants, not null.
            serializedGrants = obj.Value<string>("grants") ?? "";
            // A key present with JSON null yields null here.
            projectUid = obj.Value<string>("projectUid");
            playfieldAssetPath = obj.Value<string>("playfieldAssetPath");
            ruleEngineUid = obj.Value<string>("ruleEngineUid");
            ruleEngineName = obj.Value<string>("ruleEngineName");
            // True only when the wrapper was recognised; the out grants come from inside it.
            return true;
        }
        catch
        {
            // Any parse or read failure keeps the bare-grants defaults set above.
            return false;
        }
    }
}
