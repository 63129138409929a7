using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Declaration and copying of an envelope's singleton assets — assets whose
/// declaration may be missing are declared or copied on demand.
/// </summary>
public partial class CatalogService
{
    internal static bool IsLazilyCreatedSingletonRole(EnvelopeRole role) => role switch
    {
        // The Rule Book is the only singleton created lazily on demand.
        EnvelopeRole.RuleBook => true,
        _ => false,
    };

    /// <summary>
    /// Singleton role → (mime type, extension) used when the asset has to be
    /// declared fresh.
    /// </summary>
    internal static (string mime, string ext) SingletonAssetFormat(EnvelopeRole role) => role switch
    {
        EnvelopeRole.GameRules => ("text/html", "html"),
        EnvelopeRole.DorrovanImplementation => ("text/html", "html"),
        _ => ("application/json", "json"),
    };

    /// <summary>The canonical singleton assets of Rules and AI envelopes, mapped to their envelope role.</summary>
    internal static IReadOnlyList<(EnvelopeRole Role, Func<string, string> PathForId)> WellKnownSingletonAssets(string filetype)
    {
        // Matching ignores case and treats null as an unknown type, which has no singletons.
        switch ((filetype ?? string.Empty).ToLowerInvariant())
        {
            case "rules":
                return new (EnvelopeRole, Func<string, string>)[]
                {
                    (EnvelopeRole.GameRules, EnvelopePaths.ComposeRulesGameRulesAssetPath),
                    (EnvelopeRole.ProjectResources, EnvelopePaths.ComposeRulesProjectResourcesAssetPath),
                    (EnvelopeRole.RuleBook, EnvelopePaths.ComposeRulesRuleBookAssetPath),
                };
            case "ai":
                return new (EnvelopeRole, Func<string, string>)[]
                {
                    (EnvelopeRole.Conversations, EnvelopePaths.ComposeAiConversationsAssetPath),
                    (EnvelopeRole.McpActivity, EnvelopePaths.ComposeAiMcpActivityAssetPath),
                    (EnvelopeRole.Scripts, EnvelopePaths.ComposeAiScriptsAssetPath),
                    (EnvelopeRole.DorrovanImplementation, EnvelopePaths.ComposeAiDorrovanImplementationAssetPath),
                    (EnvelopeRole.Plugins, EnvelopePaths.ComposeAiPluginsAssetPath),
                    (EnvelopeRole.HtmlPlayers, EnvelopePaths.ComposeAiHtmlPlayersAssetPath),
                };
            default:
                return Array.Empty<(EnvelopeRole, Func<string, string>)>();
        }
    }

    /// <summary>
    /// Makes sure the envelope at <paramref name="envelopePath"/> declares an asset
    /// of <paramref name="role"/> at <paramref name="assetPath"/> — declaring it
    /// and saving the envelope when the role is missing or stored at a different
    /// path. The <paramref name="byteSize"/> is declared as given. Successful
    /// declarations are memoized per (catalog, envelope, role).
    /// </summary>
    internal async Task<bool> EnsureEnvelopeDeclaresAssetAsync(
        string catalogUid,
        string envelopePath,
        EnvelopeRole role,
        string assetPath,
        long byteSize)
    {
        if (m_DataManager == null || string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(envelopePath) || string.IsNullOrEmpty(assetPath))
            return false;

        // Keyed by (catalog, envelope, role) rather than by asset path.
        string memoKey = $"{catalogUid}|{envelopePath}|{role}";
        // A memo hit skips reading the envelope, so a declaration removed later by other code is
        // not restored in this service's lifetime.
        if (m_DeclaredSingletonAssets.Contains(memoKey))
            return true;

        try
        {
            byte[] envelopeBytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, envelopePath, RequestPriority.Medium).ConfigureAwait(false);
            if (envelopeBytes == null || envelopeBytes.Length == 0)
                return false;

            var envelope = EnvelopeUtility.Deserialize(System.Text.Encoding.UTF8.GetString(envelopeBytes));
            if (envelope == null)
                return false;

            // A role already declared at the same path (case ignored) needs no write; a different
            // path is redeclared to the given one.
            if (EnvelopeUtility.TryGetAsset(envelope, role, out var existing) && string.Equals(existing.storagePath, assetPath, StringComparison.OrdinalIgnoreCase))
            {
                m_DeclaredSingletonAssets.Add(memoKey);
                return true;
            }

            var (mime, ext) = SingletonAssetFormat(role);
            EnvelopeUtility.EnsureSingletonAsset(envelope, role, mime, ext, byteSize, assetPath);
            bool saved = await m_DataManager.AutoSaveBytesAsync(
                catalogUid,
                "gameproject",
                envelopePath,
                System.Text.Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(envelope, pretty: true))).ConfigureAwait(false);

            // Only a saved declaration is memoized, so a failed save is tried again on the next
            // call.
            if (saved)
                m_DeclaredSingletonAssets.Add(memoKey);

            if (saved)
            {
                DLogger.Log(this, $"[CatalogService] Declared {role} asset in {envelopePath}: {assetPath}");
            }
            else
            {
                DLogger.LogWarning(this, $"[CatalogService] Could not declare {role} asset in {envelopePath} — the asset is saved but a duplicate would miss it until the next successful save");
            }

            return saved;
        }
        catch (Exception ex)
        {
            DLogger.LogWarning(this, $"[CatalogService] EnsureEnvelopeDeclaresAssetAsync({role}) failed for {envelopePath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// After a duplicate finishes, copies every well-known singleton asset that the
    /// copied envelope does not declare but that the source catalog's manifest lists,
    /// and declares it on the copy. The source envelope is found via
    /// <paramref name="guidTranslations"/>. Returns false (with the failing target
    /// path, if any) when the source manifest can't be read or an asset can't be
    /// copied, so the caller withholds the marker.
    /// </summary>
    private async Task<(bool Success, string FailedPath)> CopyUndeclaredSingletonAssetsAsync(
        EnvelopeUtility.GenericEnvelope envelope,
        string filetype,
        string sourceCatalogUid,
        string targetCatalogUid,
        IDictionary<string, string> guidTranslations,
        ILibraryDataManager dataManager,
        SharedCopyCounters sharedCounters)
    {
        var singletons = WellKnownSingletonAssets(filetype);
        if (singletons.Count == 0 || string.IsNullOrEmpty(envelope.id))
            return (true, null);

        string newGuid = envelope.id;
        // The translation map goes from source id to new id, so the source id is found by reverse
        // lookup; with no match there is no source to copy from and the sweep succeeds doing
        // nothing.
        string sourceGuid = guidTranslations.FirstOrDefault(kv => kv.Value == newGuid).Key;
        if (string.IsNullOrEmpty(sourceGuid))
            return (true, null);

        // Only roles the copy does not already declare are candidates; declared assets are left to
        // the regular copy.
        var undeclared = singletons.Where(w => !EnvelopeUtility.TryGetAsset(envelope, w.Role, out _)).ToList();
        if (undeclared.Count == 0)
            return (true, null);

        // Read the source catalog's manifest, retrying a few times before giving up.
        HashSet<string> sourcePaths = null;
        const int sweepAttempts = 3;
        // The loop stops early once a manifest is read. With COPY_RETRY_DELAY_MS as d, waits are d
        // then 2d, and none after the last attempt.
        for (int attempt = 1; attempt <= sweepAttempts && sourcePaths == null; attempt++)
        {
            try
            {
                string type = dataManager.TryGetCatalogTypeFromHeaders(sourceCatalogUid) ?? "projects";
                var sourceManifest = await dataManager.GetAssetsManifestAsync(sourceCatalogUid, type).ConfigureAwait(false);
                if (sourceManifest?.OwnAssets != null)
                    sourcePaths = new HashSet<string>(
                        sourceManifest.OwnAssets.Where(a => a?.AssetPath != null).Select(a => a.AssetPath),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] Singleton sweep: source manifest read failed (attempt {attempt}/{sweepAttempts}) for {sourceCatalogUid}: {ex.Message}");
            }
            if (sourcePaths == null && attempt < sweepAttempts)
                await Task.Delay(COPY_RETRY_DELAY_MS * attempt).ConfigureAwait(false);
        }

        // Without the source manifest it is unknown whether anything is missing, so the copy is
        // failed instead of silently dropping assets.
        if (sourcePaths == null)
        {
            DLogger.LogError(this, $"[CatalogService] Singleton sweep: source manifest unavailable after {sweepAttempts} attempt(s) for {sourceCatalogUid} — cannot tell whether {filetype} envelope {newGuid} has undeclared assets; abandoning the copy rather than risking a silent loss");
            return (false, null);
        }

        foreach (var (role, pathForId) in undeclared)
        {
            string sourcePath = pathForId(sourceGuid);
            // An undeclared role whose asset the source never had is simply skipped.
            if (!sourcePaths.Contains(sourcePath))
                continue;

            string targetPath = pathForId(newGuid);
            var bytes = await LoadCopySourceBytesWithRetryAsync(dataManager, sourceCatalogUid, sourcePath).ConfigureAwait(false);
            if (bytes == null || bytes.Length == 0)
            {
                DLogger.LogError(this, $"[CatalogService] Undeclared {filetype} asset {sourcePath} is in the source manifest but would not load after 3 attempt(s)");
                return (false, targetPath);
            }

            // Bytes are buffered before the write so a later retry can use them without reloading
            // the source.
            if (sharedCounters != null) sharedCounters.RetryBuffer[targetPath] = bytes;

            bool saved = await WriteCopiedBytesWithRetryAsync(
                () => dataManager.CreateBytes(targetCatalogUid, targetPath, bytes)).ConfigureAwait(false);
            if (sharedCounters != null)
                sharedCounters.WriteLog.Add(new WriteLogEntry
                {
                    AssetPath = targetPath,
                    ByteSize = bytes.Length,
                    TimestampUtc = DateTime.UtcNow.ToString("o"),
                    Iteration = 0, // singleton sweep — outside the declared-set sweep
                    Success = saved,
                    ErrorMessage = saved ? null : "CreateBytes returned false for undeclared singleton asset"
                });

            if (!saved)
            {
                DLogger.LogError(this, $"[CatalogService] Failed to save undeclared {filetype} asset after 3 attempt(s): {targetPath}");
                return (false, targetPath);
            }

            var (mime, ext) = SingletonAssetFormat(role);
            // The asset is declared on the copy only after its bytes are written, so the envelope
            // never points at a missing file.
            EnvelopeUtility.EnsureSingletonAsset(envelope, role, mime, ext, bytes.Length, targetPath);
            // The total asset count grows by one because this file was not among the declared
            // assets counted earlier.
            if (sharedCounters != null) { sharedCounters.AdjustTotalAssetFiles(1); sharedCounters.AddBytes(bytes.Length); sharedCounters.IncrementAssetFiles(); }
            DLogger.Log(this, $"[CatalogService] Copied UNDECLARED {filetype} asset {sourcePath} → {targetPath} and declared it ({role})");
        }

        return (true, null);
    }
}
