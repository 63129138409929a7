using lanrovel.client.CatalogsMgr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lanrovel.shared.CatalogsMgr.Models;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data
{
	/// <summary>
	/// Centralized service for all catalog mutations and API access
	/// </summary>
	public partial class CatalogService : IDiagnosticProvider
	{
	/// <summary>
	/// Get display name from cached ProjectManifestData.FolderManifest envelope entry.
	/// Returns empty string if manager or manifest/envelope is missing.
	/// </summary>
	public string GetDisplayNameForEnvelope(string catalogUid, string envelopePath)
	{
		if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(envelopePath))
			return string.Empty;

		var manager = GetLibraryDataManager();
		if (manager == null)
			return string.Empty;

		// Only manifests already loaded in the data manager are consulted. A catalog that is not
		// loaded yields an empty name, and nothing triggers a load.
		if (!manager.GetLoadedManifests().TryGetValue(catalogUid, out var manifestData))
			return string.Empty;
		if (manifestData?.FolderManifest == null)
			return string.Empty;

		return GetDisplayNameFromManifest(manifestData.FolderManifest, envelopePath);
	}

		/// <summary>
		/// After parsing a source project's JSON, merges each referenced Keyword and
		/// KeywordValue (by Id) from the source project's Keywords.json into the target
		/// project's Keywords.json — adding only what the target doesn't already have.
		/// The target manifest is saved only when something was added.
		/// No-op when nothing is referenced; logs a warning when the source manifest can't be loaded.
		/// </summary>
		private async Task MergeReferencedKeywordsCrossProjectAsync(
			Newtonsoft.Json.Linq.JObject defObj,
			string sourceCatalogUid,
			string targetCatalogUid)
		{
			if (defObj == null || string.IsNullOrEmpty(sourceCatalogUid) || string.IsNullOrEmpty(targetCatalogUid))
				return;
			// Copying within one project needs no merge, because every id already resolves in its
			// own manifest. Uids are compared without regard to case, so "Abc" and "abc" count as
			// the same project.
			if (string.Equals(sourceCatalogUid, targetCatalogUid, StringComparison.OrdinalIgnoreCase))
				return;

			// This scan runs first so that a definition with no keyword or value ids never loads
			// either manifest. It checks KeywordId, KeywordValueId, PipSymbolKeyword, Attribute,
			// Tagged*Ids and SelectedValueIds, which are all the fields the merge reads.
			bool anyRefs = new[] { "$..KeywordId", "$..KeywordValueId", "$..PipSymbolKeyword", "$..Attribute",
					"$..TaggedKeywordIds[*]", "$..TaggedColorSetIds[*]", "$..SelectedValueIds[*]" }
				.SelectMany(p => defObj.SelectTokens(p))
				.Any(t => !string.IsNullOrEmpty(t?.ToString()));
			if (!anyRefs)
				return;

			var sourceManifestResult = await RequestKeywordManifestAsync(sourceCatalogUid).ConfigureAwait(false);
			if (!sourceManifestResult.IsSuccess || sourceManifestResult.Value == null)
			{
				DLogger.LogWarning(this,
					$"[CatalogService] MergeReferencedKeywords: failed to load source manifest for {sourceCatalogUid}: {sourceManifestResult.Error}");
				return;
			}
			var sourceManifest = sourceManifestResult.Value;
			// With no source keywords, nothing referenced can be resolved. Returning here skips
			// both the target load and any save.
			if (sourceManifest.Keywords == null || sourceManifest.Keywords.Count == 0)
				return;

			var targetManifestResult = await RequestKeywordManifestAsync(targetCatalogUid).ConfigureAwait(false);
			// When the target fails to load, the merge proceeds into an empty placeholder flagged
			// IsLoadFailurePlaceholder. SaveKeywordManifestAsync receives that flag along with any
			// additions, so the target's contents are not assumed to be empty.
			var targetManifest = targetManifestResult.IsSuccess && targetManifestResult.Value != null
				? targetManifestResult.Value
				: new KeywordManifest { IsLoadFailurePlaceholder = true };

			// The merge rewrites defObj in place. The caller's parsed definition therefore carries
			// target ids even when the save below fails.
			var result = MergeKeywordRefsIntoTargetManifest(defObj, sourceManifest, targetManifest);

			// Rewrites alone need no save, because they only touch defObj, and keywords already in
			// the target leave its manifest unchanged.
			if (result.NewKeywords > 0 || result.NewValues > 0)
			{
				var saveResult = await SaveKeywordManifestAsync(targetCatalogUid, targetManifest).ConfigureAwait(false);
				if (!saveResult.IsSuccess)
				{
					DLogger.LogWarning(this,
						$"[CatalogService] MergeReferencedKeywords: failed to save target manifest for {targetCatalogUid}: {saveResult.Error}");
				}
			}
			DLogger.Log(this,
				$"[CatalogService] MergeReferencedKeywords: src={sourceCatalogUid} tgt={targetCatalogUid} kw refs={result.SourceKeywordIdCount} valueId refs={result.SourceValueIdCount} → +{result.NewKeywords} keywords, +{result.NewValues} values, rewrote {result.KeywordIdRewrites} KeywordId / {result.KeywordValueIdRewrites} KeywordValueId fields in def JSON");
		}

		/// <summary>
		/// Collects the string tokens that carry keyword ids outside the KeywordId fields:
		/// Attribute values that name a keyword of the source manifest, and the entries of
		/// TaggedKeywordIds / TaggedColorSetIds arrays.
		/// </summary>
		private static List<Newtonsoft.Json.Linq.JToken> KeywordIdCarriers(
			Newtonsoft.Json.Linq.JObject defObj,
			KeywordManifest srcManifest)
		{
			var carriers = new List<Newtonsoft.Json.Linq.JToken>();
			foreach (var t in defObj.SelectTokens("$..Attribute"))
			{
				if (t is not Newtonsoft.Json.Linq.JValue v || v.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
				var s = v.Value as string;
				if (!string.IsNullOrEmpty(s) && srcManifest.GetKeyword(s) != null)
					carriers.Add(v);
			}

			foreach (var path in new[] { "$..TaggedKeywordIds", "$..TaggedColorSetIds" })
			foreach (var arr in defObj.SelectTokens(path).OfType<Newtonsoft.Json.Linq.JArray>())
			foreach (var t in arr)
			{
				if (t is not Newtonsoft.Json.Linq.JValue v || v.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
				var s = v.Value as string;
				if (!string.IsNullOrEmpty(s))
					carriers.Add(v);
			}

			return carriers;
		}

		/// <summary>
		/// Merges a source project's Keywords.json entries (by Id) into a target project's,
		/// adding only what the target doesn't already have. Rewrites any referenced ids in
		/// defObj to the surviving id in the target.
		///
		/// Source KeywordValue ids that the referenced keywords don't cover are picked up in
		/// a second pass over every source keyword whose Values contain them.
		/// </summary>
		public static MergeKeywordRefs MergeKeywordRefsIntoTargetManifest(
			Newtonsoft.Json.Linq.JObject defObj,
			KeywordManifest srcManifest,
			KeywordManifest tgtManifest)
		{
			if (defObj == null) throw new ArgumentNullException(nameof(defObj));
			if (srcManifest == null) throw new ArgumentNullException(nameof(srcManifest));
			if (tgtManifest == null) throw new ArgumentNullException(nameof(tgtManifest));

			// Ordinal sets drop duplicate references, so an id used on ten cards counts once in
			// SourceKeywordIdCount. The rewrite counters still count each field, so the same case
			// gives ten rewrites.
			var srcKeywordIds = new HashSet<string>(StringComparer.Ordinal);
			var srcValueIds = new HashSet<string>(StringComparer.Ordinal);
			foreach (var t in defObj.SelectTokens("$..KeywordId"))
			{
				var s = t?.ToString();
				if (!string.IsNullOrEmpty(s)) srcKeywordIds.Add(s);
			}
			foreach (var t in defObj.SelectTokens("$..KeywordValueId"))
			{
				var s = t?.ToString();
				if (!string.IsNullOrEmpty(s)) srcValueIds.Add(s);
			}

			// PipSymbolKeyword names a keyword by id, so it is collected with the
			// keyword-id references.
			foreach (var t in defObj.SelectTokens("$..PipSymbolKeyword"))
			{
				var s = t?.ToString();
				if (!string.IsNullOrEmpty(s)) srcKeywordIds.Add(s);
			}

			// SelectedValueIds: plain value ids, added to the value-id set and rewritten
			// on the write-back pass below.
			foreach (var arr in defObj.SelectTokens("$..SelectedValueIds").OfType<Newtonsoft.Json.Linq.JArray>())
			foreach (var t in arr)
			{
				var s = t?.ToString();
				if (!string.IsNullOrEmpty(s)) srcValueIds.Add(s);
			}

			// Attribute strings become keyword references only when they name a keyword in the
			// source manifest, so plain text attributes are never mapped or rewritten. Tagged id
			// array entries are collected regardless and stay unchanged when no source keyword
			// matches them.
			foreach (var carrier in KeywordIdCarriers(defObj, srcManifest))
				srcKeywordIds.Add((string)((Newtonsoft.Json.Linq.JValue)carrier).Value);

			var idMap = new Dictionary<string, string>(StringComparer.Ordinal);
			var valueIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
			int newKeywords = 0, newValues = 0;

			foreach (var srcKwId in srcKeywordIds)
			{
				var srcKw = srcManifest.GetKeyword(srcKwId);
				if (srcKw == null) continue;

				var tgtKw = FindOrCopyKeyword(srcKw, tgtManifest, valueIdMap, ref newKeywords, ref newValues);
				idMap[srcKwId] = tgtKw.Id;
				CoRegisterValueNames(srcKw, tgtKw, tgtManifest);
			}

			// Second pass: source KeywordValue ids the keyword pass left unmapped are
			// resolved through every source keyword whose Values contain them.
			var unmappedValueIds = new HashSet<string>(srcValueIds, StringComparer.Ordinal);
			unmappedValueIds.ExceptWith(valueIdMap.Keys);
			if (unmappedValueIds.Count > 0 && srcManifest.Keywords != null)
			{
				foreach (var srcKw2 in srcManifest.Keywords)
				{
					if (srcKw2?.Values == null) continue;
					// Only keywords owning at least one unmapped value are copied. A source
					// keyword whose values are all mapped already, or unused, is never copied to
					// the target just because of this pass.
					if (!srcKw2.Values.Any(v => unmappedValueIds.Contains(v.Id))) continue;
					var tgtKw2 = FindOrCopyKeyword(srcKw2, tgtManifest, valueIdMap, ref newKeywords, ref newValues);
					// This is assigned only when absent, so a mapping made by the direct keyword
					// pass wins. The pass also maps keywords that are never rewritten into the
					// definition by id, because no field in defObj names them.
					if (!idMap.ContainsKey(srcKw2.Id)) idMap[srcKw2.Id] = tgtKw2.Id;
					CoRegisterValueNames(srcKw2, tgtKw2, tgtManifest);
				}
			}

			int keywordIdRewrites = 0, valueIdRewrites = 0;
			// ToList materializes the matches before any Value is assigned, so the lazy
			// SelectTokens walk is not running over a tree while it changes. The same applies to
			// every write-back loop below.
			foreach (var t in defObj.SelectTokens("$..KeywordId").ToList())
			{
				// Only string JValues are rewritten. A numeric or object KeywordId was still
				// collected above through ToString, but it is left untouched here.
				if (t is not Newtonsoft.Json.Linq.JValue v || v.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
				var s = v.Value as string;
				if (!string.IsNullOrEmpty(s) && idMap.TryGetValue(s, out var newId))
				{
					v.Value = newId;
					keywordIdRewrites++;
				}
			}
			foreach (var t in defObj.SelectTokens("$..KeywordValueId").ToList())
			{
				if (t is not Newtonsoft.Json.Linq.JValue v || v.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
				var s = v.Value as string;
				if (!string.IsNullOrEmpty(s) && valueIdMap.TryGetValue(s, out var newId))
				{
					v.Value = newId;
					valueIdRewrites++;
				}
			}

			// PipSymbolKeyword references are keyword ids, so they are resolved through
			// idMap and counted under KeywordIdRewrites.
			foreach (var t in defObj.SelectTokens("$..PipSymbolKeyword").ToList())
			{
				if (t is not Newtonsoft.Json.Linq.JValue v || v.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
				var s = v.Value as string;
				if (!string.IsNullOrEmpty(s) && idMap.TryGetValue(s, out var newId))
				{
					v.Value = newId;
					keywordIdRewrites++;
				}
			}

			// KeywordIdCarriers is evaluated again here rather than reusing the earlier list. The
			// Attribute filter still checks the source manifest, so any attribute string that
			// counted as a reference during collection is found again before its id is rewritten.
			foreach (Newtonsoft.Json.Linq.JValue carrier in KeywordIdCarriers(defObj, srcManifest))
			{
				if (idMap.TryGetValue((string)carrier.Value, out var newId))
				{
					carrier.Value = newId;
					keywordIdRewrites++;
				}
			}

			foreach (var arr in defObj.SelectTokens("$..SelectedValueIds").OfType<Newtonsoft.Json.Linq.JArray>().ToList())
			foreach (var t in arr)
			{
				if (t is not Newtonsoft.Json.Linq.JValue v || v.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
				var s = v.Value as string;
				if (!string.IsNullOrEmpty(s) && valueIdMap.TryGetValue(s, out var newId))
				{
					v.Value = newId;
					valueIdRewrites++;
				}
			}

			return new MergeKeywordRefs
			{
				SourceKeywordIdCount = srcKeywordIds.Count,
				SourceValueIdCount = srcValueIds.Count,
				NewKeywords = newKeywords,
				NewValues = newValues,
				KeywordIdRewrites = keywordIdRewrites,
				KeywordValueIdRewrites = valueIdRewrites,
			};
		}


		/// <summary>
		/// Create a new ImageCollection with the specified metadata
		/// </summary>
		/// <param name="name">Collection name (shown as catalog name in header)</param>
		/// <param name="description">Collection description</param>
		/// <param name="uidPrefix">Prefix for the catalog UID (default: "DefaultImages")</param>
		/// <returns>The created ImageCollection or null on failure</returns>
		public async Task<ImageCollection> CreateImageCollectionAsync(
			string name,
			string description,
			string uidPrefix = "DefaultImages")
		{
			try
			{
				if (!IsAvailable)
				{
					DLogger.LogError(this, "[CatalogService] CreateImageCollectionAsync: CatalogService not available");
					return null;
				}

				var api = GetImageCollectionsCatalogApi();
				if (api == null)
				{
					DLogger.LogError(this, "[CatalogService] CreateImageCollectionAsync: ImageCollections API is null");
					return null;
				}

				// Create builder for ImageCollection
				var builder = ImageCollection.NewBuilder()
					.WithName(name)
					.WithDescription(description ?? "");

				// Use ICatalogApi.Create method with proper builder
				var createdCollection = await api.Create(uidPrefix, builder).ConfigureAwait(false);

				// Any failure from Create is caught below and reported as null, so callers cannot
				// tell an API failure from unavailability.
				DLogger.Log(this, $"[CatalogService] Successfully created ImageCollection: {createdCollection.Name} ({createdCollection.Uid})");

				// CRITICAL: Register ImageCollection type mapping after creation so it appears immediately
				if (m_DataManager != null)
				{
					m_DataManager.RegisterNewCatalogType(createdCollection.Uid, "imagecollection");
					DLogger.Log(this, $"[CatalogService] Registered ImageCollection type: {createdCollection.Uid}");
				}
				else
				{
					DLogger.LogWarning(this, "[CatalogService] Could not register ImageCollection type - LibraryDataManager not available");
				}

				return createdCollection;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] CreateImageCollectionAsync error: {ex.Message}");
				return null;
			}
		}


		/// <summary>
		/// Delete a catalog entry and ALL its assets with progress tracking
		/// </summary>
		/// <param name="catalogUid">Catalog UID to delete</param>
		/// <param name="catalogType">Type of catalog (gameproject or imagecollection)</param>
		/// <param name="progress">Progress reporter (deletion is always silent - no overlay)</param>
		/// <returns>True if deletion succeeded</returns>
		public async Task<bool> DeleteCatalogEntryAsync(string catalogUid, string catalogType, IProgress<DeletionProgress> progress = null)
		{
			try
			{
				if (!IsAvailable)
				{
					DLogger.LogError(this, "[CatalogService] DeleteCatalogEntryAsync: CatalogService not available");
					return false;
				}

				// Report progress: Starting deletion (silent operation)
				progress?.Report(new DeletionProgress
				{
					CurrentAsset = 0,
					TotalAssets = 1,
					CurrentAssetName = "Deleting project and all assets..."
				});

				// Handle deletion based on catalog type
				if (catalogType == "gameproject")
				{
					var api = GetCatalogApi<GameProject>("projects");
					if (api == null)
					{
						DLogger.LogError(this, "[CatalogService] DeleteCatalogEntryAsync: GameProjects API is null");
						return false;
					}

					// Delete the GameProject and all its assets
					DLogger.Log(this, $"[CatalogService] Deleting GameProject and all assets: {catalogUid}");
					// Delete exceptions are caught by the outer catch and turn into a false
					// result. After that point no cache reload or notification occurs.
					await api.Delete(catalogUid).ConfigureAwait(false);
					DLogger.Log(this, $"[CatalogService] Successfully deleted GameProject: {catalogUid}");
				}
				else if (catalogType == "imagecollection")
				{
					var api = GetImageCollectionsCatalogApi();
					if (api == null)
					{
						DLogger.LogError(this, "[CatalogService] DeleteCatalogEntryAsync: ImageCollections API is null");
						return false;
					}

					// Delete the ImageCollection and all its assets
					DLogger.Log(this, $"[CatalogService] Deleting ImageCollection and all assets: {catalogUid}");
					await api.Delete(catalogUid).ConfigureAwait(false);
					DLogger.Log(this, $"[CatalogService] Successfully deleted ImageCollection: {catalogUid}");
				}
				else
				{
					DLogger.LogWarning(this, $"[CatalogService] DeleteCatalogEntryAsync: Unsupported catalog type '{catalogType}'");
					return false;
				}

				// Force cache reload to ensure deleted catalog is removed
				// This is non-blocking - if it fails, the catalog is still deleted
				try
				{
					if (m_DataManager != null)
					{
						await m_DataManager.LoadCatalogHeadersAsync(RequestPriority.High).ConfigureAwait(false);
					}
				}
				catch (Exception reloadEx)
				{
					// Log but don't fail - deletion succeeded, cache reload is just optimization
					DLogger.LogWarning(this, $"[CatalogService] DeleteCatalogEntryAsync: Cache reload non-critical error: {reloadEx.Message}");
				}

				// Listeners are notified even when the reload failed or no data manager exists.
				NotifyCatalogHeadersChanged();

				// Report final progress
				progress?.Report(new DeletionProgress
				{
					CurrentAsset = 1,
					TotalAssets = 1,
					CurrentAssetName = "Completed"
				});

				return true;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] DeleteCatalogEntryAsync error: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Serialize ColorManagerData to JSON bytes for storage
		/// </summary>
		public byte[] SerializeColorManagerData(ColorManagerData colorManagerData, bool prettyPrint = true)
		{
			if (colorManagerData == null)
			{
				DLogger.LogError(this, "[CatalogService] Cannot serialize null ColorManagerData");
				return null;
			}

			try
			{
				// The injected serializer takes precedence. The Newtonsoft fallback must produce
				// JSON that DeserializeColorManagerData can read back with the same choice.
				string json = m_JsonSerializer != null
					? m_JsonSerializer.Serialize(colorManagerData, prettyPrint)
					: Newtonsoft.Json.JsonConvert.SerializeObject(colorManagerData, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
				return System.Text.Encoding.UTF8.GetBytes(json);
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] Failed to serialize ColorManagerData: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// Deserialize ColorManagerData from JSON bytes
		/// </summary>
		public ColorManagerData DeserializeColorManagerData(byte[] bytes)
		{
			if (bytes == null || bytes.Length == 0)
			{
				DLogger.LogError(this, "[CatalogService] Cannot deserialize null or empty ColorManagerData bytes");
				return null;
			}

			try
			{
				string json = System.Text.Encoding.UTF8.GetString(bytes);
				return m_JsonSerializer != null
					? m_JsonSerializer.Deserialize<ColorManagerData>(json)
					: Newtonsoft.Json.JsonConvert.DeserializeObject<ColorManagerData>(json);
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] Failed to deserialize ColorManagerData: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// Try to get cached ColorManagerData synchronously (no load attempt)
		/// </summary>
		public ColorManagerData TryGetCachedColorManagerData(string catalogUid)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return null;

			m_LatestColorManagerData.TryGetValue(catalogUid, out var cached);
			return cached;
		}

		/// <summary>
		/// Returns a FieldDef.ColorResolver bound to the cached ColorManagerData for the given catalog.
		/// The caller owns rebinding on catalog switch. Safe when cache is empty (returns null per call).
		/// </summary>
		public System.Func<string, ColorEntry> ColorEntryResolverFor(string catalogUid)
		{
			// The lambda captures only the uid and reads the cache on every call. Data cached or
			// replaced after binding is picked up, and it returns null while nothing is cached.
			return id => TryGetCachedColorManagerData(catalogUid)?.FindColorEntryById(id);
		}

		/// <summary>
		/// Request ColorManagerData asynchronously with caching.
		/// Always returns a Result — loads from cache if available, otherwise requests from server.
		/// </summary>
		public async Task<Result<ColorManagerData>> RequestColorManagerDataAsync(string catalogUid, RequestPriority priority = RequestPriority.Medium)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return Result<ColorManagerData>.Failure("catalogUid is null or empty");

			var dataManager = GetLibraryDataManager();
			if (dataManager == null)
				return Result<ColorManagerData>.Failure("LibraryDataManager not available");

			try
			{
				// Check in-memory cache first
				if (m_LatestColorManagerData.TryGetValue(catalogUid, out var cached))
					return Result<ColorManagerData>.Success(cached);

				// Request from content service
				var bytes = await dataManager.RequestBytesAndWaitAsync(catalogUid, ColorManagerFileName, priority).ConfigureAwait(false);

				// An empty or missing payload falls through to defaults, which are saved to the
				// server. A payload that fails to deserialize is reported as a failure and left
				// as it is on the server.
				if (bytes != null && bytes.Length > 0)
				{
					var data = DeserializeColorManagerData(bytes);
					if (data != null)
					{
						m_LatestColorManagerData[catalogUid] = data;

						return Result<ColorManagerData>.Success(data);
					}
					else
					{
						DLogger.LogWarning(this, $"[CatalogService] Failed to deserialize ColorManagerData for {catalogUid}");
						return Result<ColorManagerData>.Failure($"Failed to deserialize ColorManagerData for {catalogUid}");
					}
				}

				// No data found - create new with defaults and save it to server
				var newData = new ColorManagerData(catalogUid);
				ApplyColorManagerDefaults(newData);
				DLogger.Log(this, $"[CatalogService] Saving new ColorManagerData defaults for {catalogUid}");
				// The save result is not checked. A failed save still returns Success with the
				// defaults, and SaveColorManagerDataAsync has already put them in the cache.
				await SaveColorManagerDataAsync(catalogUid, newData).ConfigureAwait(false);
				return Result<ColorManagerData>.Success(newData);
			}
			catch (Exception ex)
			{
				return Result<ColorManagerData>.Failure($"Exception loading ColorManagerData: {ex.Message}");
			}
		}

		/// <summary>
		/// Save ColorManagerData to server using the centralized AutoSaveBytesAsync mechanism
		/// </summary>
		public async Task<Result<bool>> SaveColorManagerDataAsync(string catalogUid, ColorManagerData colorManagerData)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return Result<bool>.Failure("catalogUid is null or empty");

			if (colorManagerData == null)
				return Result<bool>.Failure("colorManagerData is null");

			var dataManager = GetLibraryDataManager();
			if (dataManager == null)
				return Result<bool>.Failure("LibraryDataManager not available");

			try
			{
				// Ensure ProjectId matches catalog UID
				colorManagerData.ProjectId = catalogUid;
			colorManagerData.MarkModified();

			// Update in-memory cache
				m_LatestColorManagerData[catalogUid] = colorManagerData;

				// Serialize
				var bytes = SerializeColorManagerData(colorManagerData, prettyPrint: true);
				if (bytes == null || bytes.Length == 0)
					return Result<bool>.Failure("Failed to serialize ColorManagerData");

				// Save to server using the proper centralized mechanism
				// Type is "gameproject" because ColorManager is per-project settings
				var success = await dataManager.AutoSaveBytesAsync(
					catalogUid,
					"gameproject",
					ColorManagerFileName,
					bytes).ConfigureAwait(false);

				return success
					? Result<bool>.Success(true)
					: Result<bool>.Failure("AutoSaveBytesAsync failed for ColorManagerData");
			}
			catch (Exception ex)
			{
				return Result<bool>.Failure($"Exception saving ColorManagerData: {ex.Message}");
			}
		}

		/// <summary>
		/// Preload ColorManagerData in background for better UX.
		/// Fire-and-forget — no action on completion. Call when catalog header is selected.
		/// </summary>
		public async void PreloadColorManagerDataAsync(string catalogUid)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return;

			// Skip if already cached
			if (m_LatestColorManagerData.ContainsKey(catalogUid))
				return;

			// Request the data - caller doesn't need to wait
			await RequestColorManagerDataAsync(catalogUid, RequestPriority.Medium).ConfigureAwait(false);
		}

		/// <summary>
		/// Populate default folders and colors into a newly created ColorManagerData
		/// </summary>
		private void ApplyColorManagerDefaults(ColorManagerData colorManagerData)
		{
			if (colorManagerData == null) return;
			if (m_ColorManagerDefaultsProvider == null)
			{
				DLogger.LogWarning(this, "[CatalogService] ApplyColorManagerDefaults: no IColorManagerDefaultsProvider set — using built-in ColorManagerDefaults");
				ApplyBuiltInColorManagerDefaults(colorManagerData);
				return;
			}
			m_ColorManagerDefaultsProvider.ApplyDefaults(colorManagerData);
		}

		/// <summary>
		/// Folders are appended rather than replaced, so this expects freshly constructed data.
		/// Calling it twice would duplicate every default folder.
		/// </summary>
		private static void ApplyBuiltInColorManagerDefaults(ColorManagerData colorManagerData)
		{
			foreach (var defaultFolder in ColorManagerDefaults.DefaultFolders)
			{
				var folder = new ColorFolder(defaultFolder.Name) { Order = defaultFolder.Order };
				foreach (var entry in defaultFolder.Colors)
					folder.AddColor(entry.Color, entry.Name);
				colorManagerData.Folders.Add(folder);
			}
		}
	}
}
