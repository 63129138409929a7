using System.Collections.Concurrent;
using System.Diagnostics;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CatalogService — core part: the services it is built on and the members its other parts share.
    /// </summary>
    public partial class CatalogService : IDiagnosticProvider
    {
        /// <summary>
        /// Counters shared by the parallel copies of one duplication: files and bytes copied, the
        /// write log, the bytes kept for the verify pass and the metadata of each copied envelope.
        /// </summary>
        public class SharedCopyCounters
        {
            private int _totalAssetFiles;
            private int _assetFilesCopied;
            private long _totalBytesCopied;
            private readonly object _etaLock = new object();
            private double? _smoothedRemaining;

            public int TotalAssetFiles
            {
                get => Volatile.Read(ref _totalAssetFiles);
                set => Volatile.Write(ref _totalAssetFiles, value);
            }

            public Stopwatch Stopwatch { get; set; } = Stopwatch.StartNew();

            public ConcurrentBag<WriteLogEntry> WriteLog { get; } = new ConcurrentBag<WriteLogEntry>();

            /// <summary>Bytes of each written file, kept so the verify pass can write it again.</summary>
            public ConcurrentDictionary<string, byte[]> RetryBuffer { get; } = new ConcurrentDictionary<string, byte[]>();

            /// <summary>A file listed here is written again only after the file it maps to is confirmed.</summary>
            public ConcurrentDictionary<string, string> ResubmitOnlyAfter { get; } = new ConcurrentDictionary<string, string>();

            public ConcurrentDictionary<string, (string DisplayName, string AssetType, string OriginalGuid)> EnvelopeMetadataCache { get; } =
                new ConcurrentDictionary<string, (string DisplayName, string AssetType, string OriginalGuid)>();

            public int IncrementAssetFiles() => Interlocked.Increment(ref _assetFilesCopied);

            public int AdjustTotalAssetFiles(int adjustment) => Interlocked.Add(ref _totalAssetFiles, adjustment);

            public long AddBytes(long bytes) => Interlocked.Add(ref _totalBytesCopied, bytes);

            public int GetAssetFilesCopied() => Volatile.Read(ref _assetFilesCopied);

            public int GetTotalAssetFiles() => Volatile.Read(ref _totalAssetFiles);

            public long GetTotalBytesCopied() => Interlocked.Read(ref _totalBytesCopied);

            public double GetElapsedSeconds() => Stopwatch?.Elapsed.TotalSeconds ?? 0;

            /// <summary>
            /// Seconds left at the average rate so far, smoothed against the previous estimate so
            /// parallel completions do not make it jump. Null until a file is done.
            /// </summary>
            public double? ComputeSmoothedTimeRemaining(int filesDone, int totalFiles, double elapsedSeconds)
            {
                if (filesDone <= 0 || elapsedSeconds <= 0)
                    return null;
                double raw = Math.Max(0, totalFiles - filesDone) * (elapsedSeconds / filesDone);
                lock (_etaLock)
                {
                    _smoothedRemaining = _smoothedRemaining is double previous ? previous * 0.7 + raw * 0.3 : raw;
                    return _smoothedRemaining;
                }
            }
        }

        // Per-catalog caches shared by the parts of the service.
        private readonly ConcurrentDictionary<string, ColorManagerData> m_LatestColorManagerData = new ConcurrentDictionary<string, ColorManagerData>();
        private readonly ConcurrentDictionary<string, KeywordManifest> _keywordManifestCache = new ConcurrentDictionary<string, KeywordManifest>();
        private readonly ConcurrentDictionary<string, int> _deckDefMergedServerVersions = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<string, byte[]> _deckDefLastUploadedBytes = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentDictionary<string, string> _publishLockTokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<(string catalogUid, string envelopePath), Lazy<Task<Result<EnvelopeUtility.GenericEnvelope>>>> m_InFlightEnvelopeLoads =
            new ConcurrentDictionary<(string catalogUid, string envelopePath), Lazy<Task<Result<EnvelopeUtility.GenericEnvelope>>>>();
        private readonly HashSet<string> m_AiMigrationVerified = new HashSet<string>();
        private readonly HashSet<string> m_DeclaredSingletonAssets = new HashSet<string>();
        private readonly ConcurrentDictionary<string, SFX.SfxProjectDefaults> _sfxDefaultsCache = new ConcurrentDictionary<string, SFX.SfxProjectDefaults>();
        private readonly SemaphoreSlim _diceAtlasSaveGate = new SemaphoreSlim(1, 1);

        /// <summary>Pause after each verify pass of a duplication, so the server has committed the resubmitted files before they are listed again.</summary>
        internal int VerifyPassPropagationDelayMs { get; set; } = 500;

        /// <summary>Raised after the list of catalogs changed (a project was added, duplicated or deleted).</summary>
        public event Action CatalogHeadersChanged;

        public CatalogService(
            ILibraryDataManager dataManager,
            ILibraryManagerService libraryManager,
            IJsonSerializer jsonSerializer = null,
            IIconResourceProvider iconProvider = null,
            IDefaultCardBackProvider defaultCardBackProvider = null,
            IColorManagerDefaultsProvider colorManagerDefaultsProvider = null)
        {
            m_DataManager = dataManager;
            m_LibraryManager = libraryManager;
            m_JsonSerializer = jsonSerializer ?? new NewtonsoftJsonSerializer();
            m_IconProvider = iconProvider;
            m_DefaultCardBackProvider = defaultCardBackProvider;
            m_ColorManagerDefaultsProvider = colorManagerDefaultsProvider;
        }

        /// <summary>True when the library data manager is there and the host's catalog system is signed in.</summary>
        public bool IsAvailable => m_DataManager != null && m_LibraryManager != null && m_LibraryManager.IsCatalogSystemAvailable;

        private IDiagnosticProvider _diagnostic => this;

        public ILibraryDataManager GetLibraryDataManager() => m_DataManager;

        public string GetCurrentUserId() => m_LibraryManager?.CurrentUserUid;

        public ICatalogApi<T> GetCatalogApi<T>(string catalogType) where T : class, ICatalogEntry
            => m_LibraryManager?.GetCatalogApi<T>(catalogType);

        /// <summary>The assets API of the projects catalog.</summary>
        public IAssetsApi GetAssetsApi() => GetCatalogApi<GameProject>(CatalogTypes.GameProject)?.GetAssetsApi();

        public ICatalogApi<ImageCollection> GetImageCollectionsCatalogApi()
            => m_ImageCollectionsApi ??= m_LibraryManager?.GetImageCollectionsCatalogApi();

        public IAssetsApi GetImageCollectionAssetsApi() => GetImageCollectionsCatalogApi()?.GetAssetsApi();

        private void NotifyCatalogHeadersChanged() => CatalogHeadersChanged?.Invoke();

        /// <summary>
        /// The catalog's root folder: a folder asset or folder whose parent is the root carries this
        /// uid ("{catalogUid}-root"; the root itself is not listed in the folder manifest).
        /// </summary>
        public static string GetRootFolderUid(string catalogUid)
            => string.IsNullOrEmpty(catalogUid) ? null : catalogUid + "-root";

        /// <summary>An empty uid, a "-root" uid or a legacy "__root__" uid all stand for the root.</summary>
        public static bool IsRootFolderId(string folderUid)
            => string.IsNullOrEmpty(folderUid)
               || folderUid.EndsWith("-root", StringComparison.OrdinalIgnoreCase)
               || folderUid.EndsWith("__root__", StringComparison.OrdinalIgnoreCase);

        /// <summary>Only envelope files under "envelopes/" belong in a project's folder manifest.</summary>
        public static bool IsAllowedManifestEnvelope(string assetPath) => EnvelopePaths.IsValidEnvelopePath(assetPath);

        /// <summary>
        /// Returns <paramref name="name"/> when no folder (no extension given) or no asset whose path
        /// ends in <paramref name="extension"/> has that display name, ignoring case; otherwise
        /// "name (n)" with the first free n from 1.
        /// </summary>
        public static string ValidateAndGenerateUniqueName(LibraryFolderManifest manifest, string name, string extension = null)
        {
            name = string.IsNullOrWhiteSpace(name) ? "Untitled" : name.Trim();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(extension))
            {
                foreach (var folder in manifest?.folders ?? new List<LibraryFolderDefinition>())
                    if (!string.IsNullOrEmpty(folder?.name)) taken.Add(folder.name);
            }
            else
            {
                foreach (var asset in manifest?.folderAssets ?? new List<LibraryFolderAsset>())
                {
                    if (asset == null || string.IsNullOrEmpty(asset.displayName)) continue;
                    if (asset.assetPath != null && asset.assetPath.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                        taken.Add(asset.displayName);
                }
            }
            if (!taken.Contains(name))
                return name;
            int suffix = 1;
            string unique;
            do
            {
                unique = $"{name} ({suffix})";
                suffix++;
            }
            while (taken.Contains(unique));
            return unique;
        }

        /// <summary>Saves the folder manifest through the library data manager, which also updates its caches.</summary>
        public Task<bool> SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest manifest, string catalogType = null)
            => m_DataManager?.SaveFolderManifestAsync(catalogUid, manifest, catalogType) ?? Task.FromResult(false);

        // Lookups LoadEnvelopeBearingAssetsAsync makes on the data manager it is handed.
        private sealed class CatalogRegistryState
        {
            public Dictionary<string, List<EnvelopeUtility.EnvelopeAsset>> EnvelopeAssetsByCatalogUid { get; } =
                new Dictionary<string, List<EnvelopeUtility.EnvelopeAsset>>(StringComparer.Ordinal);
        }

        private static bool IsCatalogReady(object dm, string catalogUid)
            => dm is ILibraryDataManager ldm && ldm.GetLoadedManifests()?.ContainsKey(catalogUid) == true;

        /// <summary>The envelope files of each loaded catalog, with their envelope type as role.</summary>
        private static CatalogRegistryState GetCatalogRegistryState(object dm)
        {
            var state = new CatalogRegistryState();
            if (dm is not ILibraryDataManager ldm) return state;
            foreach (var (uid, data) in ldm.GetLoadedManifests() ?? new Dictionary<string, ProjectManifestData>())
            {
                var assets = new List<EnvelopeUtility.EnvelopeAsset>();
                foreach (var asset in data?.AssetManifest?.OwnAssets ?? Enumerable.Empty<AssetInfo>())
                {
                    var type = EnvelopePaths.GetEnvelopeType(asset?.AssetPath);
                    if (type == null) continue;
                    assets.Add(new EnvelopeUtility.EnvelopeAsset { role = type.Value.ToString(), storagePath = asset.AssetPath });
                }
                state.EnvelopeAssetsByCatalogUid[uid] = assets;
            }
            return state;
        }

        private static string CombineLocalCatalogPath(string catalogUid, string assetPath) => $"{catalogUid}/{assetPath}";

        private static string FormatFileLocationKey(string catalogUid, string assetPath) => $"{catalogUid}|{assetPath}";

        /// <summary>Reports a percentage (0–100) to an optional progress callback.</summary>
        private static class AssetProgress
        {
            public static void Report(Action<float> onProgress, float percent) => onProgress?.Invoke(percent);
        }

        /// <summary>A deck composer's definition, or null when it cannot be read.</summary>
        public async Task<DeckDefinition> LoadDeckDefinitionAsync(string catalogUid, string deckEnvelopePath, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await RequestDeckAsync<DeckDefinition>(catalogUid, deckEnvelopePath).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return result.IsSuccess ? result.Value?.Definition : null;
        }

        /// <summary>A blank playfield definition named <paramref name="name"/>, serialized as every definition is.</summary>
        private byte[] BuildDefaultPlayfieldDefinitionBytes(string name, int cardModelVersion)
        {
            var definition = new PlayfieldDefinition { CardName = name, CardModelVersion = cardModelVersion };
            return SerializeDefinition(definition, true);
        }

        /// <summary>
        /// The target keyword for a source keyword: the target's keyword of the same name and type, or a
        /// new one copied from the source. Each source value is mapped to the target value with the same
        /// raw string, which is added when missing.
        /// </summary>
        private static KeywordEntry FindOrCopyKeyword(KeywordEntry source, KeywordManifest target,
            Dictionary<string, string> valueIdMap, ref int newKeywords, ref int newValues)
        {
            var keyword = target.FindByNameAndType(source.Name, source.Type);
            if (keyword == null)
            {
                keyword = target.GetOrCreateKeyword(source.Name, source.Type);
                keyword.RawInput = source.RawInput;
                newKeywords++;
            }
            foreach (var value in source.Values ?? new List<KeywordValue>())
            {
                if (value == null) continue;
                var targetValue = keyword.FindByRaw(value.Raw);
                if (targetValue == null)
                {
                    targetValue = keyword.AddValue(value.Raw, value.Label);
                    targetValue.LabelIsAuto = value.LabelIsAuto;
                    newValues++;
                }
                valueIdMap[value.Id] = targetValue.Id;
            }
            return keyword;
        }

        /// <summary>
        /// Gives the target keyword what the source knows about it and its values: the definition and
        /// the labels of values whose target label is still automatic or empty.
        /// </summary>
        private static void CoRegisterValueNames(KeywordEntry source, KeywordEntry target, KeywordManifest targetManifest)
        {
            target.AdoptDefinitionFrom(source);
            foreach (var value in source.Values ?? new List<KeywordValue>())
            {
                var targetValue = value == null ? null : target.FindByRaw(value.Raw);
                if (targetValue == null || string.IsNullOrEmpty(value.Label) || value.LabelIsAuto) continue;
                if (string.IsNullOrEmpty(targetValue.Label) || targetValue.LabelIsAuto)
                {
                    targetValue.Label = value.Label;
                    targetValue.LabelIsAuto = false;
                }
            }
        }

        // ---- Component templates catalog (the AppData entry of data type ComponentTemplatesDataType) ----

        internal sealed partial class TemplateRow
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string TemplateUid { get; set; } = string.Empty;
            public string RootEnvelope { get; set; } = string.Empty;
            public List<string> Files { get; set; } = new List<string>();
            public string SourceProjectUid { get; set; } = string.Empty;
            public string SourceAssetPath { get; set; } = string.Empty;
            public string CreatedBy { get; set; } = string.Empty;
        }

        /// <summary>The AppData API and the uid of the component-templates entry (null when no admin created it).</summary>
        private async Task<(ICatalogApi<AppData> Api, string CatalogUid)> TemplatesCatalogAsync()
        {
            var api = GetCatalogApi<AppData>("appdata");
            if (api == null) return (null, null);
            if (!string.IsNullOrEmpty(_templatesCatalogUid)) return (api, _templatesCatalogUid);
            foreach (var entryStatus in new string[] { null, "created" })
            {
                var found = await api.Search(new AppDataSearchCriteria
                {
                    DataType = ComponentTemplatesDataType,
                    EntryStatus = entryStatus,
                    PageSize = 1
                }).ConfigureAwait(false);
                if (found?.Items != null && found.Items.Count > 0)
                {
                    _templatesCatalogUid = found.Items[0].Uid;
                    return (api, _templatesCatalogUid);
                }
            }
            return (api, null);
        }

        /// <summary>Takes the publish grant a user needs to write to the shared catalog.</summary>
        private async Task<bool> AcquireTemplatesGrantAsync(ICatalogApi<AppData> api, string catalogUid)
        {
            try
            {
                return await api.AcquireWidgetPublishGrant(catalogUid).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[Templates] no write grant for {catalogUid}: {ex.Message}");
                return false;
            }
        }

        private static string NewTemplateId() => Guid.NewGuid().ToString("N");

        private static string TemplateFolder(string templateId) => $"templates/{templateId}/";

        private async Task<bool> IndexShowsAsync(IAssetsApi assets, string catalogUid, Func<TemplatesIndex, bool> predicate)
        {
            try
            {
                return predicate(await ReadTemplatesIndexAsync(assets, catalogUid).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[Templates] index read failed: {ex.Message}");
                return false;
            }
        }

        private async Task DeleteTemplateFilesAsync(IAssetsApi assets, string catalogUid, IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                try { await assets.DeleteAssetAsync(catalogUid, path).ConfigureAwait(false); }
                catch (Exception ex) { DLogger.LogWarning(this, $"[Templates] could not delete {path}: {ex.Message}"); }
            }
        }

        /// <summary>The templates in the shared catalog, by position, each with its cover as a data URL.</summary>
        public async Task<IReadOnlyList<ComponentTemplateInfo>> ListComponentTemplatesAsync()
        {
            var (api, catalogUid) = await TemplatesCatalogAsync().ConfigureAwait(false);
            if (api is null || catalogUid is null)
                return Array.Empty<ComponentTemplateInfo>();
            var assets = api.GetAssetsApi();
            var index = await ReadTemplatesIndexAsync(assets, catalogUid).ConfigureAwait(false);
            var result = new List<ComponentTemplateInfo>();
            foreach (var row in index.Templates.OrderBy(t => t.Position))
            {
                var bytes = string.IsNullOrEmpty(row.Cover) ? null : await DownloadAssetBytesViaApi(assets, catalogUid, row.Cover).ConfigureAwait(false);
                string thumbnail = bytes is { Length: > 0 } ? $"data:{ImageMime(bytes)};base64,{Convert.ToBase64String(bytes)}" : null;
                result.Add(ToInfo(row, thumbnail, row.CardCount));
            }
            return result;
        }

        /// <summary>Changes a template's name, description, position and visibility, and its cover when one is given.</summary>
        public async Task<TemplateWriteOutcome> UpdateComponentTemplateAsync(string id, ComponentTemplateMetadata metadata, byte[] customCover)
        {
            var (api, catalogUid) = await TemplatesCatalogAsync().ConfigureAwait(false);
            if (api is null || catalogUid is null)
                return TemplateWriteOutcome.NoCatalog;
            if (!await AcquireTemplatesGrantAsync(api, catalogUid).ConfigureAwait(false))
                return TemplateWriteOutcome.NotAllowed;
            var assets = api.GetAssetsApi();
            string coverPath = null;
            if (customCover is { Length: > 0 })
            {
                coverPath = TemplateFolder(id) + "_cover" + ImageExt(customCover);
                await assets.SaveBinaryAssetAsync(catalogUid, coverPath, customCover).ConfigureAwait(false);
            }
            return await UpdateTemplatesIndexAsync(assets, catalogUid, index =>
            {
                var row = index.Templates.Find(t => t.Id == id);
                if (row == null) return IndexChange.Refused;
                row.Name = metadata.Name;
                row.Description = metadata.Description;
                row.Position = metadata.Position;
                row.Visibility = metadata.Visibility;
                if (coverPath != null) row.Cover = coverPath;
                return IndexChange.Write;
            }).ConfigureAwait(false);
        }

        /// <summary>Removes a template from the index, then its files.</summary>
        public async Task<TemplateWriteOutcome> DeleteComponentTemplateAsync(string id)
        {
            var (api, catalogUid) = await TemplatesCatalogAsync().ConfigureAwait(false);
            if (api is null || catalogUid is null)
                return TemplateWriteOutcome.NoCatalog;
            if (!await AcquireTemplatesGrantAsync(api, catalogUid).ConfigureAwait(false))
                return TemplateWriteOutcome.NotAllowed;
            var assets = api.GetAssetsApi();
            TemplateRow removed = null;
            var outcome = await UpdateTemplatesIndexAsync(assets, catalogUid, index =>
            {
                var row = index.Templates.Find(t => t.Id == id);
                if (row == null) return IndexChange.AlreadyDone;
                index.Templates.Remove(row);
                removed = row;
                return IndexChange.Write;
            }).ConfigureAwait(false);
            if (outcome == TemplateWriteOutcome.Done && removed != null)
            {
                var paths = removed.Files.Select(f => TemplateFolder(id) + f).ToList();
                if (!string.IsNullOrEmpty(removed.Cover)) paths.Add(removed.Cover);
                await DeleteTemplateFilesAsync(assets, catalogUid, paths).ConfigureAwait(false);
            }
            return outcome;
        }

        /// <summary>The bytes of a base64 data URL ("data:image/png;base64,…"); null for anything else.</summary>
        public static byte[] DataUrlBytes(string dataUrl)
        {
            if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return null;
            int comma = dataUrl.IndexOf(',');
            if (comma < 0 || !dataUrl.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                return null;
            try { return Convert.FromBase64String(dataUrl.Substring(comma + 1)); }
            catch (FormatException) { return null; }
        }

        // The default icons the icon provider handed out, by icon type.
        private static readonly ConcurrentDictionary<string, byte[]> s_DefaultIconBytes = new ConcurrentDictionary<string, byte[]>();

        /// <summary>True when the bytes are the default icon of the type that this process gave a new component as its thumbnail.</summary>
        public static bool IsDefaultIconBytes(string iconType, byte[] bytes)
            => bytes != null && s_DefaultIconBytes.TryGetValue(iconType, out var icon) && bytes.AsSpan().SequenceEqual(icon);

        private static ComponentTemplateInfo ToInfo(TemplateRow row, string thumbnailDataUrl, int? cardCount)
            => new ComponentTemplateInfo(row.Id, row.Category, row.Name, row.Description, row.Position, row.Visibility,
                thumbnailDataUrl, row.SourceProjectUid, row.SourceAssetPath, row.DiceSides, cardCount);

        private static bool StartsWith(byte[] bytes, params byte[] prefix)
            => bytes != null && bytes.Length >= prefix.Length && bytes.AsSpan(0, prefix.Length).SequenceEqual(prefix);

        /// <summary>File extension of an image from its leading bytes (PNG when unknown).</summary>
        private static string ImageExt(byte[] bytes)
            => StartsWith(bytes, 0xFF, 0xD8, 0xFF) ? ".jpg"
               : AtlasInfo.LooksLikeWebP(bytes) ? ".webp"
               : StartsWith(bytes, (byte)'G', (byte)'I', (byte)'F') ? ".gif"
               : ".png";

        private static string ImageMime(byte[] bytes) => ImageExt(bytes) switch
        {
            ".jpg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/png"
        };

        /// <summary>A definition read from its envelope, with the paths it was read from.</summary>
        public sealed class DefinitionData<T> where T : class
        {
            public EnvelopeUtility.GenericEnvelope Envelope { get; set; }
            public T Definition { get; set; }
            public string EnvelopePath { get; set; } = string.Empty;
            public string DefinitionPath { get; set; } = string.Empty;
        }

        public sealed record RulesEnvelopePaths(
            string EnvelopePath,
            string EnvelopeId,
            string GameRulesAssetPath,
            string DorrovanImplementationAssetPath,
            string ProjectResourcesAssetPath,
            string HtmlPlayersAssetPath,
            string PluginsAssetPath,
            string RuleBookAssetPath);

        /// <summary>The display names of one envelope type's top-level components in the game box.</summary>
        public sealed record GameBoxComponentGroup(EnvelopeType EnvelopeType, List<string> DisplayNames);

        /// <summary>The publish lock file of an AppData catalog: who holds it, since when (Unix seconds), and the claim token.</summary>
        internal sealed class PublishLockRecord
        {
            public string holderUid = string.Empty;
            public string token = string.Empty;
            public long ts;
        }

        public DiagnosticSnapshot GetDiagnostics()
        {
            var snapshot = new DiagnosticSnapshot { SystemName = nameof(CatalogService) };
            snapshot.Entries.Add(new DiagnosticEntry { Name = nameof(m_LatestColorManagerData), Count = m_LatestColorManagerData.Count });
            snapshot.Entries.Add(new DiagnosticEntry { Name = nameof(_keywordManifestCache), Count = _keywordManifestCache.Count });
            snapshot.Entries.Add(new DiagnosticEntry { Name = nameof(_deckDefLastUploadedBytes), Count = _deckDefLastUploadedBytes.Count });
            snapshot.Entries.Add(new DiagnosticEntry { Name = nameof(m_InFlightEnvelopeLoads), Count = m_InFlightEnvelopeLoads.Count });
            return snapshot;
        }
    }
}
