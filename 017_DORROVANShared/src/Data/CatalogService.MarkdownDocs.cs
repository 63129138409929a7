using System;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Raised after a successful rules-envelope document save (GameRules, ProjectResources,
        /// RuleBook) with the role, the catalog, the new committed version and the saved content.
        /// </summary>
        public event Action<EnvelopeRole, string, int, string>? RulesDocSaved;

        /// <summary>
        /// Loads the project's free-form game-rules markdown from the rules envelope. The
        /// envelope itself is lazily created on first save; for a freshly created project
        /// that has no rules envelope yet, returns a <see cref="Result{T}"/> with a
        /// <c>Success(null)</c> payload so callers can distinguish "project not found"
        /// (failure) from "document not authored yet" (no value).
        /// </summary>
        public Task<Result<MarkdownDocSnapshot?>> GetGameRulesAsync(string catalogUid)
        {
            // GameRules, ProjectResources and RuleBook share one rules envelope; AssetPathForRole
            // picks the asset inside it.
            return GetRulesAssetAsync(catalogUid, EnvelopeRole.GameRules);
        }

        /// <summary>
        /// Saves the project game-rules markdown using optimistic concurrency on the
        /// backing asset version. Returns the new committed version on success;
        /// <see cref="Result{T}.Failure"/> on a stale <paramref name="expectedVersion"/>,
        /// missing project, missing envelope, or save error. The envelope is created lazily
        /// on first save when missing.
        /// </summary>
        public Task<Result<int>> SaveGameRulesAsync(string catalogUid, string markdown, int expectedVersion)
        {
            return SaveRulesAssetAsync(catalogUid, EnvelopeRole.GameRules, markdown, expectedVersion);
        }

        // ── DORROVAN implementation doc ─────────────

        /// <summary>
        /// Loads the project's DORROVAN implementation document.
        /// </summary>
        public Task<Result<MarkdownDocSnapshot?>> GetDorrovanImplementationAsync(string catalogUid)
        {
            // The AI-asset roles go through GetAiAssetAsync and SaveAiAssetAsync, not the
            // rules-envelope helpers below, and AssetPathForRole would throw for them.
            return GetAiAssetAsync(catalogUid, EnvelopeRole.DorrovanImplementation);
        }

        /// <summary>
        /// Saves the DORROVAN implementation doc.
        /// </summary>
        public Task<Result<int>> SaveDorrovanImplementationAsync(string catalogUid, string markdown, int expectedVersion)
        {
            return SaveAiAssetAsync(catalogUid, EnvelopeRole.DorrovanImplementation, markdown, expectedVersion);
        }

        /// <summary>
        /// Loads the project resource descriptor from the rules envelope. Success-with-null
        /// means the rules envelope does not exist yet.
        /// </summary>
        public Task<Result<MarkdownDocSnapshot?>> GetProjectResourcesAsync(string catalogUid)
        {
            return GetRulesAssetAsync(catalogUid, EnvelopeRole.ProjectResources);
        }

        /// <summary>
        /// Saves the project resource descriptor using optimistic concurrency on the backing
        /// asset version. Returns the new committed version on success; <see cref="Result{T}.Failure"/>
        /// on a stale <paramref name="expectedVersion"/>, missing project, or save error. The
        /// envelope is created lazily on the first save.
        /// </summary>
        public Task<Result<int>> SaveProjectResourcesAsync(string catalogUid, string json, int expectedVersion)
        {
            return SaveRulesAssetAsync(catalogUid, EnvelopeRole.ProjectResources, json, expectedVersion);
        }

        /// <summary>
        /// Loads the project's HTML/JS player list.
        /// </summary>
        public Task<Result<MarkdownDocSnapshot?>> GetHtmlPlayersAsync(string catalogUid)
        {
            return GetAiAssetAsync(catalogUid, EnvelopeRole.HtmlPlayers);
        }

        /// <summary>
        /// Saves the project HTML/JS player list.
        /// </summary>
        public Task<Result<int>> SaveHtmlPlayersAsync(string catalogUid, string json, int expectedVersion)
        {
            return SaveAiAssetAsync(catalogUid, EnvelopeRole.HtmlPlayers, json, expectedVersion);
        }

        // ── Project rule book ──

        /// <summary>
        /// Loads the project's rule book from the rules envelope. Success-with-null means
        /// the rules envelope does not exist yet.
        /// </summary>
        public Task<Result<MarkdownDocSnapshot?>> GetRuleBookAsync(string catalogUid)
        {
            return GetRulesAssetAsync(catalogUid, EnvelopeRole.RuleBook);
        }

        /// <summary>
        /// Saves the project rule book using optimistic concurrency on the backing asset
        /// version. Returns the new committed version on success; <see cref="Result{T}.Failure"/>
        /// on a stale <paramref name="expectedVersion"/>, missing project, or save error. The
        /// envelope is created lazily on the first save.
        /// </summary>
        public Task<Result<int>> SaveRuleBookAsync(string catalogUid, string json, int expectedVersion)
        {
            return SaveRulesAssetAsync(catalogUid, EnvelopeRole.RuleBook, json, expectedVersion);
        }

        // Plugin sources — stored under their own envelope role.
        public Task<Result<MarkdownDocSnapshot?>> GetProjectPluginsAsync(string catalogUid)
        {
            return GetAiAssetAsync(catalogUid, EnvelopeRole.Plugins);
        }

        /// <summary>
        /// The plugin sources are saved through the AI-asset path like the other non-rules roles,
        /// not through SaveRulesAssetAsync, so RulesDocSaved is not raised from here.
        /// </summary>
        public Task<Result<int>> SaveProjectPluginsAsync(string catalogUid, string json, int expectedVersion)
        {
            return SaveAiAssetAsync(catalogUid, EnvelopeRole.Plugins, json, expectedVersion);
        }

        // ── Shared markdown-doc load/save ────────────────────────────────────────

        private async Task<Result<MarkdownDocSnapshot?>> GetRulesAssetAsync(
            string catalogUid,
            EnvelopeRole role)
        {
            if (string.IsNullOrEmpty(catalogUid))
                return Result<MarkdownDocSnapshot?>.Failure("catalogUid is null or empty");
            if (m_DataManager == null)
                return Result<MarkdownDocSnapshot?>.Failure("LibraryDataManager not available");

            try
            {
                // Reads never create the envelope, so a load has no side effects on a new project.
                var envResult = await EnsureRulesEnvelopeAsync(catalogUid, createIfMissing: false);
                if (envResult == null)
                {
                    // Rules envelope doesn't exist yet. Empty/missing rules surface as null payload
                    // rather than failure so the caller can show "no rules document yet" rather
                    // than an error.
                    return Result<MarkdownDocSnapshot?>.Success(null);
                }

                string assetPath = AssetPathForRole(envResult, role);
                byte[] bytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, assetPath, RequestPriority.Medium);
                // The version is read after the bytes arrive so the snapshot pairs the text with
                // the version a later save must quote.
                int version = m_DataManager.GetAssetVersion(catalogUid, assetPath);
                // Null and zero-length payloads both come back as empty text, so an asset that was
                // never written looks like an empty document.
                string text = bytes == null || bytes.Length == 0
                    ? string.Empty
                    : Encoding.UTF8.GetString(bytes);
                return Result<MarkdownDocSnapshot?>.Success(new MarkdownDocSnapshot(text, version));
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] GetRulesAssetAsync({role}) error: {ex.Message}");
                return Result<MarkdownDocSnapshot?>.Failure($"Exception loading {role}: {ex.Message}");
            }
        }

        private async Task<Result<int>> SaveRulesAssetAsync(
            string catalogUid,
            EnvelopeRole role,
            string markdown,
            int expectedVersion)
        {
            if (string.IsNullOrEmpty(catalogUid))
                return Result<int>.Failure("catalogUid is null or empty");
            if (markdown == null)
                return Result<int>.Failure("markdown is null");
            if (m_DataManager == null)
                return Result<int>.Failure("LibraryDataManager not available");

            try
            {
                // Saves may create the envelope; a null here means creation itself failed, not
                // that the document is merely absent.
                var envResult = await EnsureRulesEnvelopeAsync(catalogUid, createIfMissing: true);
                if (envResult == null)
                    return Result<int>.Failure("Failed to ensure rules envelope");

                string assetPath = AssetPathForRole(envResult, role);

                int currentVersion = m_DataManager.GetAssetVersion(catalogUid, assetPath);
                // An expectedVersion of 0 bypasses the check and overwrites whatever is there,
                // which lets a first save on a new document go through. Any other value must match
                // exactly, for example expecting 3 while the current is 4 fails with nothing
                // written.
                if (expectedVersion != 0 && currentVersion != expectedVersion)
                {
                    return Result<int>.Failure(
                        $"Stale version: caller expected {expectedVersion}, current is {currentVersion}. " +
                        "Re-fetch and retry.");
                }

                // The check and the write are separate awaits, so a save landing in between is not
                // detected here.
                byte[] bytes = Encoding.UTF8.GetBytes(markdown);
                bool saved = await m_DataManager.AutoSaveBytesAsync(catalogUid, "gameproject", assetPath, bytes);
                if (!saved)
                    return Result<int>.Failure("AutoSaveBytesAsync failed for '" + assetPath + "'");

                // Singleton role just materialized on disk: declare its entry in the envelope so the
                // envelope reflects reality on future reads (AutoSaveBytesAsync only registered the asset).
                if (IsLazilyCreatedSingletonRole(role))
                    await EnsureEnvelopeDeclaresAssetAsync(catalogUid, envResult.EnvelopePath, role, assetPath, bytes.Length);

                // The version is read again after the write instead of computed as expected+1,
                // because the data manager owns the numbering.
                int newVersion = m_DataManager.GetAssetVersion(catalogUid, assetPath);
                // Listeners receive the exact text that was written, along with the committed
                // version.
                RulesDocSaved?.Invoke(role, catalogUid, newVersion, markdown);
                return Result<int>.Success(newVersion);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] SaveRulesAssetAsync({role}) error: {ex.Message}");
                return Result<int>.Failure($"Exception saving {role}: {ex.Message}");
            }
        }

        private static string AssetPathForRole(RulesEnvelopePaths paths, EnvelopeRole role)
        {
            // Only the three rules roles map to a path; any other role throws, which the callers'
            // catch turns into a Failure result.
            return role switch
            {
                EnvelopeRole.GameRules => paths.GameRulesAssetPath,
                EnvelopeRole.ProjectResources => paths.ProjectResourcesAssetPath,
                EnvelopeRole.RuleBook => paths.RuleBookAssetPath,
                _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unsupported rules envelope role")
            };
        }
    }
}
