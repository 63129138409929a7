using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using System.Collections.Generic;
using System.Linq;
using lanrovel.client.CatalogsMgr;
using DORROVAN.Shared.Models;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Service for managing catalog metadata with associated icons.
    /// </summary>
    public partial class CatalogService : IDiagnosticProvider
    {
        /// <summary>
        /// Both legacy keys start with "ai/", so IsReservedAiResourceKey treats them as reserved.
        /// The migration copies them into the Conversations and McpActivity children, and every
        /// other reserved key goes into Scripts.
        /// </summary>
        private const string LegacyConversationsKey = "ai/conversations.json";
        private const string LegacyMcpActivityKey = "ai/mcp-activity.json";


        public const string ColorManagerFileName = "_colorManager.json";
        public const string ComponentTemplatesDataType = "component-templates";
        internal const string ComponentTemplatesIndexPath = "_templates.json";
        private string _templatesCatalogUid;
        internal const int TemplatesIndexAttempts = 3;
        private const float TemplateDownloadShare = 35f;
        private ILibraryDataManager m_DataManager;
        private readonly ILibraryManagerService m_LibraryManager;
        private readonly IJsonSerializer m_JsonSerializer;
        private IIconResourceProvider m_IconProvider;
        private IDefaultCardBackProvider m_DefaultCardBackProvider;
        private IColorManagerDefaultsProvider m_ColorManagerDefaultsProvider;
        private lanrovel.client.CatalogsMgr.ICatalogApi<ImageCollection> m_ImageCollectionsApi;
        private string m_UserImagesCollectionId;
        private const string USER_IMAGES_COLLECTION_NAME = "User Images";

        // Progress reporting constants for catalog duplication
        private const float PrepScanEnd = 0.7f;

        // Performance tuning for parallel inner asset copies (Images + Lexicons)
        private const int MAX_PARALLEL_INNER_ASSET_COPIES = 8;

        // Retry configuration for network operations
        private const int COPY_ATTEMPTS = 3;
        private const int COPY_RETRY_DELAY_MS = 250;

        // Verbose logging for copy progress
        private const bool ENABLE_COPY_PROGRESS_LOGS = false;

        private const int MAX_PARALLEL_ENVELOPE_COPIES = 8;

        private const string FreeformPadSentinelGuid = "__freeform_pad__";
        private const int FreeformPadSentinelSite = 0;
        private const int FreeformPadSentinelGroup = 100;
        private const int FreeformPadSentinelSequence = 0;

        public const string KeywordManifestFileName = "_keywordManifest.json";
        public const string GameRulesAssetPath = "_gameRules.md";
        public const string DorrovanImplementationAssetPath = "_dorrovanImplementation.md";
        internal const float DuplicationPreparationPercent = 20f;
        internal const float DuplicationCopyEndPercent = 95f;
        public const string SfxDefaultsFileName = "_sfxDefaults.json";

        private const string PublishLockAssetPath = "_publish.lock";
        private const int PublishLockTtlSeconds = 300;

        // Fires when an AI-envelope document save succeeds. The third argument
        // is the asset version after the save.
        public event Action<EnvelopeRole, string, int, string> AiDocSaved;

        // ============================================================
        // AI envelope — storage is sharded across role-tagged children:
        // Conversations, McpActivity, Scripts, DorrovanImplementation, Plugins,
        // HtmlPlayers.
        // ============================================================

        // Reserved-prefix check for _resources.json migration.
        public static bool IsReservedAiResourceKey(string key)
        {
            // The comparison is ordinal and case-sensitive, so "AI/x" is not reserved. A null or
            // empty key is never reserved.
            if (string.IsNullOrEmpty(key)) return false;
            return key.StartsWith("ai/", StringComparison.Ordinal)
                || key.StartsWith("scripts/", StringComparison.Ordinal);
        }

        // Returns the path of the AI envelope in the catalog's manifest, or
        // null if not present.
        public async Task<string> FindAiEnvelopePathAsync(string catalogUid)
        {
            if (String.IsNullOrEmpty(catalogUid)) return null;
            var ldm = m_DataManager;
            if (ldm == null) return null;

            var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
            return FindAiEnvelopePathInManifest(manifest);
        }

        private static string FindAiEnvelopePathInManifest(LibraryFolderManifest manifest)
        {
            if (manifest?.folderAssets == null) return null;
            foreach (var a in manifest.folderAssets)
            {
                if (a == null || String.IsNullOrEmpty(a.assetPath)) continue;
                // The first AI envelope in manifest order is returned. Null entries and entries
                // with an empty path are skipped.
                var t = EnvelopePaths.GetEnvelopeType(a.assetPath);
                if (t == EnvelopeType.Ai)
                    return a.assetPath;
            }
            return null;
        }

        /// <summary>
        /// All child paths are derived from the envelope id alone, so an existing envelope's paths
        /// are rebuilt from its id.
        /// </summary>
        private static AiEnvelopePaths ComposeAiPaths(string envelopePath, string envelopeId)
        {
            return new AiEnvelopePaths(
                envelopePath,
                envelopeId,
                EnvelopePaths.ComposeAiConversationsAssetPath(envelopeId),
                EnvelopePaths.ComposeAiMcpActivityAssetPath(envelopeId),
                EnvelopePaths.ComposeAiScriptsAssetPath(envelopeId),
                EnvelopePaths.ComposeAiDorrovanImplementationAssetPath(envelopeId),
                EnvelopePaths.ComposeAiPluginsAssetPath(envelopeId),
                EnvelopePaths.ComposeAiHtmlPlayersAssetPath(envelopeId));
        }

        // Ensures the AI envelope and its children exist for the catalog. Safe
        // to call repeatedly. If `createIfMissing` is false and no envelope
        // exists and there is no legacy AI content to move, returns null
        // without touching storage.
        //
        // Migration: legacy AI content still held by the Rules envelope is
        // copied into the AI envelope's children and then removed from the
        // Rules envelope.
        public async Task<AiEnvelopePaths> EnsureAiEnvelopeAsync(string catalogUid, bool createIfMissing)
        {
            if (String.IsNullOrEmpty(catalogUid))
                return await EnsureAiEnvelopeCoreAsync(catalogUid, createIfMissing);
            var gate = m_AiEnvelopeGates.GetOrAdd(catalogUid, _ => new System.Threading.SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                return await EnsureAiEnvelopeCoreAsync(catalogUid, createIfMissing);
            }
            finally
            {
                gate.Release();
            }
        }

        // One gate per catalog so envelope lookup and creation run one at a time.
        private readonly ConcurrentDictionary<string, System.Threading.SemaphoreSlim> m_AiEnvelopeGates =
            new ConcurrentDictionary<string, System.Threading.SemaphoreSlim>();

        private async Task<AiEnvelopePaths> EnsureAiEnvelopeCoreAsync(string catalogUid, bool createIfMissing)
        {
            if (String.IsNullOrEmpty(catalogUid))
            {
                DLogger.LogError(this, "[CatalogService] EnsureAiEnvelopeAsync: catalogUid is null/empty");
                return null;
            }
            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogError(this, "[CatalogService] EnsureAiEnvelopeAsync: LibraryDataManager not available");
                return null;
            }

            var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
            var existingPath = FindAiEnvelopePathInManifest(manifest);
            if (!String.IsNullOrEmpty(existingPath))
            {
                // Catalogs that already have an AI envelope may still hold
                // legacy AI content in the Rules envelope; run the migration
                // until it has been verified once for this catalog.
                var preparedPaths = ComposeAiPaths(existingPath, EnvelopePaths.ExtractEnvelopeId(existingPath));
                // An existing envelope is returned without creating anything. Migration runs only
                // until the catalog has been recorded as verified.
                if (!m_AiMigrationVerified.Contains(catalogUid))
                    await TryMigrateRulesAiArtifactsAsync(ldm, catalogUid, preparedPaths);
                return preparedPaths;
            }
            // Legacy AI content in the Rules envelope forces creation so it
            // can be moved over.
            bool hasLegacyContent = await RulesEnvelopeHasAiArtifactsAsync(ldm, catalogUid, manifest);
            // Legacy content forces creation even when createIfMissing is false, so a read can
            // create the envelope.
            if (!hasLegacyContent && !createIfMissing) return null;

            // Compose the new envelope with its role-tagged children.
            var envelopeId = Guid.NewGuid().ToString("N");
            var envelopePath = EnvelopePaths.ComposeAiEnvelopePath(envelopeId);
            var paths = ComposeAiPaths(envelopePath, envelopeId);

            // These bytes are the empty placeholders, and their lengths are recorded in the
            // envelope: 2 bytes each for "[]" and "{}", and 0 for DorrovanImplementation.
            byte[] emptyArray = Encoding.UTF8.GetBytes("[]");
            byte[] emptyMap = Encoding.UTF8.GetBytes("{}");

            // The DorrovanImplementation child starts as a zero-byte asset.
            byte[] emptyBytes = Array.Empty<byte>();
            foreach (var (assetPath, content) in new[]
            {
                (paths.ConversationsAssetPath,     emptyArray),
                (paths.McpActivityAssetPath,       emptyArray),
                (paths.ScriptsAssetPath,           emptyMap),
                (paths.DorrovanImplementationAssetPath, emptyBytes),
                (paths.PluginsAssetPath,           emptyMap),
                (paths.HtmlPlayersAssetPath,       emptyMap),
            })
            {
                // Children are written before the envelope that references them. If one write
                // fails, null is returned and the children already written stay in storage.
                if (!await ldm.CreateBytes(catalogUid, assetPath, content))
                {
                    DLogger.LogError(this, "[CatalogService] EnsureAiEnvelopeAsync: failed to write " + assetPath);
                    return null;
                }
            }

            // Write the envelope itself + add to catalog manifest.
            var ownerUserId = GetCurrentUserId() ?? string.Empty;
            var env = Shared.Data.EnvelopeUtility.CreateAiEnvelopeV1(
                envelopeId: envelopeId,
                name: "AI",
                conversationsPath: paths.ConversationsAssetPath,
                conversationsByteSize: emptyArray.Length,
                mcpActivityPath: paths.McpActivityAssetPath,
                mcpActivityByteSize: emptyArray.Length,
                scriptsPath: paths.ScriptsAssetPath,
                scriptsByteSize: emptyMap.Length,
                dorrovanImplementationPath: paths.DorrovanImplementationAssetPath,
                dorrovanImplementationByteSize: 0L,
                pluginsPath: paths.PluginsAssetPath,
                pluginsByteSize: emptyMap.Length,
                htmlPlayersPath: paths.HtmlPlayersAssetPath,
                htmlPlayersByteSize: emptyMap.Length,
                createdBy: ownerUserId);
            var envelopeJson = Shared.Data.EnvelopeUtility.Serialize(env, pretty: true);
            if (!await ldm.CreateBytes(catalogUid, envelopePath, Encoding.UTF8.GetBytes(envelopeJson)))
            {
                DLogger.LogError(this, "[CatalogService] EnsureAiEnvelopeAsync: failed to write envelope " + envelopePath);
                return null;
            }
            // The envelope counts as found only once its manifest entry exists, because
            // FindAiEnvelopePathInManifest searches the manifest and not storage.
            if (!await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, env.name, EnvelopeType.Ai))
            {
                DLogger.LogError(this, "[CatalogService] EnsureAiEnvelopeAsync: failed to add " + envelopePath + " to manifest");
                return null;
            }

            DLogger.Log(this, $"[CatalogService] Created AI envelope {envelopePath} (catalog {catalogUid})");

            // Move legacy AI content into the new children. Best-effort;
            // failure here is non-fatal — the new empty children are still a
            // valid (empty) AI envelope.
            if (hasLegacyContent)
                await TryMigrateRulesAiArtifactsAsync(ldm, catalogUid, paths);

            // Refresh manifest subscribers so anyone holding it sees the new envelope.
            try
            {
                ldm.TriggerFreshRequestsForActiveSubscriptions(
                    DORROVAN.Shared.Data.Cache.RequestType.FolderManifest,
                    catalogUid, "");
            }
            catch (Exception refreshEx)
            {
                DLogger.LogWarning(this, $"[CatalogService] EnsureAiEnvelopeAsync: refresh manifest subs failed: {refreshEx.Message}");
            }

            return paths;
        }
        // True when the catalog's Rules envelope still carries AI artifacts:
        // either reserved-prefix keys in its `_resources.json` or content in
        // its DorrovanImplementation / Plugins / HtmlPlayers assets. False when
        // there is no Rules envelope.
        private async Task<bool> RulesEnvelopeHasAiArtifactsAsync(
            ILibraryDataManager ldm,
            string catalogUid,
            LibraryFolderManifest manifest)
        {
            var rulesPath = FindRulesEnvelopePathInManifest(manifest);
            if (String.IsNullOrEmpty(rulesPath)) return false;
            string rulesId = EnvelopePaths.ExtractEnvelopeId(rulesPath);
            // Any reserved key still present?
            var rulesResourcesPath = EnvelopePaths.ComposeRulesProjectResourcesAssetPath(rulesId);
            var resourcesBytes = await TryReadBytesAsync(ldm, catalogUid, rulesResourcesPath);
            // Bytes that do not parse as a JSON object are treated as having no reserved keys.
            var resourcesJo = ParseJsonMap(resourcesBytes);
            if (resourcesJo is not null &&
                resourcesJo.Properties().Any(p => IsReservedAiResourceKey(p.Name)))
                return true;

            // Sibling AI assets still held by the Rules envelope.
            var oldPaired = new[]
            {
                EnvelopePaths.ComposeRulesDorrovanImplementationAssetPath(rulesId),
                EnvelopePaths.ComposeRulesPluginsAssetPath(rulesId),
                EnvelopePaths.ComposeRulesHtmlPlayersAssetPath(rulesId),
            };
            foreach (var p in oldPaired)
            {
                var bytes = await TryReadBytesAsync(ldm, catalogUid, p);
                // Any one sibling with content is enough to require a migration.
                if (HasContent(bytes)) return true;
            }
            return false;
        }

        // Idempotent: copies legacy AI content out of the Rules envelope into
        // the matching AI envelope children (only where the target is empty).
        // Reserved keys are then removed from the Rules envelope's
        // `_resources.json`, and moved sibling assets are dropped from the
        // Rules envelope and deleted.
        private async Task TryMigrateRulesAiArtifactsAsync(
            ILibraryDataManager ldm,
            string catalogUid,
            AiEnvelopePaths ai)
        {
            try
            {
                var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                var rulesPath = FindRulesEnvelopePathInManifest(manifest);
                if (String.IsNullOrEmpty(rulesPath))
                {
                    // Nothing to migrate (no Rules envelope). Cache the
                    // verification so future opens skip the per-call cost.
                    m_AiMigrationVerified.Add(catalogUid);
                    return;
                }
                string rulesId = EnvelopePaths.ExtractEnvelopeId(rulesPath);
                var resourcesPath = EnvelopePaths.ComposeRulesProjectResourcesAssetPath(rulesId);

                var resources = ParseJsonMap(await TryReadBytesAsync(ldm, catalogUid, resourcesPath));
                // When `_resources.json` is missing or not a JSON object, the list is empty. The
                // key steps are then skipped, but the sibling-asset steps still run.
                var reservedKeys = resources is null
                    ? new System.Collections.Generic.List<string>()
                    : resources.Properties().Select(p => p.Name).Where(IsReservedAiResourceKey).ToList();

                if (resources is not null && reservedKeys.Count > 0)
                {
                    // Copy named-content fields into their target children when
                    // the child is currently empty. Don't overwrite — the target
                    // may already have content from a partial prior run.
                    var convContent = ExtractContentString(resources[LegacyConversationsKey]);
                    if (!String.IsNullOrWhiteSpace(convContent))
                    {
                        if (!await CopyIfTargetEmptyAsync(ldm, catalogUid, ai.ConversationsAssetPath, convContent))
                            return;
                    }
                    var actContent = ExtractContentString(resources[LegacyMcpActivityKey]);
                    if (!String.IsNullOrWhiteSpace(actContent))
                    {
                        if (!await CopyIfTargetEmptyAsync(ldm, catalogUid, ai.McpActivityAssetPath, actContent))
                            return;
                    }

                    // Merge script keys into the Scripts child. Per-key merge
                    // preserves anything already written there.
                    var scriptEntries = reservedKeys.Where(k => k != LegacyConversationsKey && k != LegacyMcpActivityKey).ToList();
                    if (scriptEntries.Count > 0)
                    {
                        var scripts = ParseJsonMap(await TryReadBytesAsync(ldm, catalogUid, ai.ScriptsAssetPath)) ?? new JObject();
                        bool changed = false;
                        foreach (var k in scriptEntries)
                        {
                            // A key already present in Scripts is left as it is, so a partial
                            // earlier run or later edits win over the legacy value.
                            if (scripts[k] is null)
                            {
                                // The value is cloned because the same keys are removed from
                                // `resources` further down.
                                scripts[k] = resources[k]?.DeepClone();
                                changed = true;
                            }
                        }
                        if (changed)
                        {
                            var output = scripts.ToString(Formatting.None);
                            if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", ai.ScriptsAssetPath, Encoding.UTF8.GetBytes(output)))
                            {
                                DLogger.LogError(this, "[CatalogService] AI migrate: failed to write " + ai.ScriptsAssetPath);
                                return;
                            }
                        }
                    }
                }

                // Sibling AI assets: copy into the AI envelope child when the
                // target is empty and remember the source for removal.
                var oldSinglePath = new[]
                {
                    (Src: EnvelopePaths.ComposeRulesDorrovanImplementationAssetPath(rulesId), Dst: ai.DorrovanImplementationAssetPath),
                    (Src: EnvelopePaths.ComposeRulesPluginsAssetPath(rulesId),           Dst: ai.PluginsAssetPath),
                    (Src: EnvelopePaths.ComposeRulesHtmlPlayersAssetPath(rulesId),       Dst: ai.HtmlPlayersAssetPath),
                };
                var movedSources = new System.Collections.Generic.List<string>();
                foreach (var (from, to) in oldSinglePath)
                {
                    var oldBytes = await TryReadBytesAsync(ldm, catalogUid, from);
                    if (!HasContent(oldBytes)) continue;
                    var copied = await CopyIfTargetEmptyAsync(ldm, catalogUid, to, Encoding.UTF8.GetString(oldBytes));
                    // A failed copy returns before any key or asset is removed from the Rules
                    // envelope, and before the catalog is marked verified. The next open then
                    // retries the whole migration.
                    if (!copied) return;
                    movedSources.Add(from);
                }

                // Remove reserved keys from the Rules envelope's _resources.json.
                if (resources is not null && reservedKeys.Count > 0)
                {
                    // Reserved keys are removed only after every copy above has succeeded. This
                    // way the Rules envelope still holds the data if any copy fails.
                    foreach (var k in reservedKeys) resources.Remove(k);
                    var resourcesOut = resources.ToString(Formatting.None);
                    if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", resourcesPath, Encoding.UTF8.GetBytes(resourcesOut)))
                    {
                        DLogger.LogError(this, "[CatalogService] AI migrate: failed to rewrite " + resourcesPath);
                        return;
                    }
                }

                // Drop the moved sibling-asset entries from the Rules
                // envelope's `assets[]`, then delete the old assets.
                if (movedSources.Count > 0)
                {
                    var rulesBytes = await TryReadBytesAsync(ldm, catalogUid, rulesPath);
                    // An unreadable Rules envelope keeps the old assets, so it never lists a
                    // deleted one; the catalog stays unmarked and the next open retries.
                    if (rulesBytes is null || rulesBytes.Length == 0) return;
                    var rulesEnvelope = Shared.Data.EnvelopeUtility.Deserialize(Encoding.UTF8.GetString(rulesBytes));
                    if (rulesEnvelope is null) return;
                    if (rulesEnvelope.assets is not null)
                    {
                        // Null entries are kept. The moved entries are dropped from `assets[]`
                        // before the assets themselves are deleted.
                        rulesEnvelope.assets = rulesEnvelope.assets
                            .Where(a => a is null || !movedSources.Contains(a.storagePath))
                            .ToArray();
                        // modifiedAt is stored in Unix seconds.
                        rulesEnvelope.modifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        await ldm.AutoSaveBytesAsync(
                            catalogUid, "gameproject", rulesPath,
                            Encoding.UTF8.GetBytes(Shared.Data.EnvelopeUtility.Serialize(rulesEnvelope, pretty: true)));
                    }
                    foreach (var s in movedSources)
                        await TryDeleteAssetAsync(ldm, catalogUid, s);
                }

                // Only log when there was actually something to move.
                if (reservedKeys.Count > 0 || movedSources.Count > 0)
                {
                    DLogger.Log(this, $"[CatalogService] Migrated AI artifacts out of rules envelope " +
                        $"(catalog {catalogUid}: {reservedKeys.Count} reserved key(s), " +
                        $"{movedSources.Count} asset(s))");
                }
                // Mark this catalog as verified so later AI opens skip the
                // migration. Any failure path above leaves it unmarked so the
                // next open re-runs migration.
                m_AiMigrationVerified.Add(catalogUid);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] AI-artifact migration failed (will retry next open): {ex.Message}");
            }
        }

        // Copies `content` to `targetAssetPath` if the target is empty or
        // missing. Skips silently when target has content so we can run the
        // migration repeatedly without losing data.
        private async Task<bool> CopyIfTargetEmptyAsync(
            ILibraryDataManager ldm,
            string catalogUid,
            string targetAssetPath,
            string content)
        {
            var existing = await TryReadBytesAsync(ldm, catalogUid, targetAssetPath);
            bool targetEmpty = !HasContent(existing);
            // A target that already has content counts as success without being written. This
            // keeps reruns from overwriting data, and the caller then goes on to remove the source
            // as if it had been copied.
            if (!targetEmpty) return true;
            if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", targetAssetPath, Encoding.UTF8.GetBytes(content)))
            {
                DLogger.LogError(this, "[CatalogService] AI migrate: failed to write " + targetAssetPath);
                return false;
            }
            return true;
        }

        private static bool HasContent(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return false;
            var s = Encoding.UTF8.GetString(bytes).Trim();
            // "{}" and "[]" count as empty so that the placeholders written at envelope creation
            // still accept migrated content. Only the outer whitespace is trimmed: " [] \n" is
            // empty, but "[ ]" counts as content.
            return s.Length > 0 && s != "{}" && s != "[]";
        }

        private static JObject ParseJsonMap(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            // Invalid JSON returns null, and so does a root that is not an object, such as an
            // array.
            try { return JObject.Parse(Encoding.UTF8.GetString(bytes)); }
            catch { return null; }
        }

        private static string ExtractContentString(JToken token)
        {
            if (token is JValue v && v.Type == JTokenType.String) return v.Value<string>();
            if (token is JObject o && o["content"] is JToken c) return c.Value<string>();
            return null;
        }

        // ============================================================
        // Public AI envelope API (per role).
        // ============================================================

        public Task<Result<MarkdownDocSnapshot>> GetAiConversationsAsync(string catalogUid)
            => GetAiAssetAsync(catalogUid, Shared.Data.EnvelopeRole.Conversations);

        public Task<Result<int>> SaveAiConversationsAsync(string catalogUid, string json, int expectedVersion)
            => SaveAiAssetAsync(catalogUid, Shared.Data.EnvelopeRole.Conversations, json, expectedVersion);

        public Task<Result<MarkdownDocSnapshot>> GetAiMcpActivityAsync(string catalogUid)
            => GetAiAssetAsync(catalogUid, Shared.Data.EnvelopeRole.McpActivity);

        public Task<Result<int>> SaveAiMcpActivityAsync(string catalogUid, string json, int expectedVersion)
            => SaveAiAssetAsync(catalogUid, Shared.Data.EnvelopeRole.McpActivity, json, expectedVersion);

        public Task<Result<MarkdownDocSnapshot>> GetAiScriptsAsync(string catalogUid)
            => GetAiAssetAsync(catalogUid, Shared.Data.EnvelopeRole.Scripts);

        public Task<Result<int>> SaveAiScriptsAsync(string catalogUid, string json, int expectedVersion)
            => SaveAiAssetAsync(catalogUid, Shared.Data.EnvelopeRole.Scripts, json, expectedVersion);

        // Shared body for the per-role getter; resolves the child asset path by role.
        // Succeeds with a null snapshot when the catalog has no AI envelope.
        internal async Task<Result<MarkdownDocSnapshot>> GetAiAssetAsync(string catalogUid, Shared.Data.EnvelopeRole role)
        {
            if (String.IsNullOrEmpty(catalogUid)) return Result<MarkdownDocSnapshot>.Failure("catalogUid is null or empty");
            if (m_DataManager == null) return Result<MarkdownDocSnapshot>.Failure("LibraryDataManager not available");

            try
            {
                // Reading never creates an empty envelope, but it can create one when legacy AI
                // content has to be moved.
                var paths = await EnsureAiEnvelopeAsync(catalogUid, createIfMissing: false);
                // A successful result with a null snapshot means the catalog has no AI envelope.
                // This is kept distinct from a failure.
                if (paths == null)
                    return Result<MarkdownDocSnapshot>.Success(null);

                var assetPath = AiAssetPathForRole(paths, role);
                var bytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, assetPath);
                var version = m_DataManager.GetAssetVersion(catalogUid, assetPath);
                // A missing or zero-byte asset reads as an empty string, and its version is still
                // reported.
                var content = bytes == null || bytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes);
                return Result<MarkdownDocSnapshot>.Success(new MarkdownDocSnapshot(content, version));
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] GetAiAssetAsync({role}) error: {ex.Message}");
                return Result<MarkdownDocSnapshot>.Failure($"Exception loading {role}: {ex.Message}");
            }
        }

        // Shared body for the per-role saver. A non-zero expectedVersion must
        // match the current asset version.
        internal async Task<Result<int>> SaveAiAssetAsync(string catalogUid, Shared.Data.EnvelopeRole role, string content, int expectedVersion)
        {
            if (String.IsNullOrEmpty(catalogUid)) return Result<int>.Failure("catalogUid is null or empty");
            // Null is rejected, but an empty string is accepted and saved as zero bytes.
            if (content == null) return Result<int>.Failure("content is null");
            if (m_DataManager == null) return Result<int>.Failure("LibraryDataManager not available");

            try
            {
                // Saving creates the envelope when it is missing.
                var paths = await EnsureAiEnvelopeAsync(catalogUid, createIfMissing: true);
                if (paths == null)
                    return Result<int>.Failure("Failed to ensure AI envelope");

                var assetPath = AiAssetPathForRole(paths, role);
                var versionWhenReceived = m_DataManager.GetAssetVersion(catalogUid, assetPath);
                // An expectedVersion of 0 skips the check. For example, if the caller expects 4
                // and the current version is 5, the save fails and nothing is written.
                if (expectedVersion != 0 && versionWhenReceived != expectedVersion)
                {
                    return Result<int>.Failure($"Stale version: caller expected {expectedVersion}, current is {versionWhenReceived}. Re-fetch and retry.");
                }

                bool ok = await m_DataManager.AutoSaveBytesAsync(
                    catalogUid, "gameproject", assetPath, Encoding.UTF8.GetBytes(content));
                if (!ok)
                    return Result<int>.Failure($"AutoSaveBytesAsync failed for '{assetPath}'");

                // The version is read again after the save, and this value is the one passed to
                // listeners and returned to the caller.
                var newVersion = m_DataManager.GetAssetVersion(catalogUid, assetPath);
                AiDocSaved?.Invoke(role, catalogUid, newVersion, content);
                // DorrovanImplementation / Plugins / HtmlPlayers saves are also
                // reported through RulesDocSaved.
                if (role == Shared.Data.EnvelopeRole.DorrovanImplementation
                    || role == Shared.Data.EnvelopeRole.Plugins
                    || role == Shared.Data.EnvelopeRole.HtmlPlayers)
                {
                    // These three roles fire both AiDocSaved and RulesDocSaved, in that order.
                    RulesDocSaved?.Invoke(role, catalogUid, newVersion, content);
                }
                return Result<int>.Success(newVersion);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] SaveAiAssetAsync({role}) error: {ex.Message}");
                return Result<int>.Failure($"Exception saving {role}: {ex.Message}");
            }
        }
        private static string AiAssetPathForRole(AiEnvelopePaths paths, Shared.Data.EnvelopeRole role)
        {
            switch (role)
            {
                case Shared.Data.EnvelopeRole.Conversations:    return paths.ConversationsAssetPath;
                case Shared.Data.EnvelopeRole.McpActivity:      return paths.McpActivityAssetPath;
                case Shared.Data.EnvelopeRole.Scripts:          return paths.ScriptsAssetPath;
                case Shared.Data.EnvelopeRole.DorrovanImplementation: return paths.DorrovanImplementationAssetPath;
                case Shared.Data.EnvelopeRole.Plugins:          return paths.PluginsAssetPath;
                case Shared.Data.EnvelopeRole.HtmlPlayers:      return paths.HtmlPlayersAssetPath;
                // An unmapped role throws here, and the callers' catch turns that into a Failure
                // result.
                default: throw new ArgumentOutOfRangeException(nameof(role), role, "Unsupported AI envelope role");
            }
        }
    }
}
