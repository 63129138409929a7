using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
	/// <summary>
	/// Game-component CRUD and domain-specific catalog operations for CatalogService.
	/// </summary>
	public partial class CatalogService : IDiagnosticProvider
	{
		// =============================================
		// Build stamps
		// =============================================
		//
		// `builtBy` lives on each component envelope as a flat
		// Dictionary<string,string> keyed by script name.

		/// <summary>
		/// Stamp <paramref name="scriptKey"/> →
		/// <paramref name="version"/> on the envelope of the named component
		/// and saves it. Returns a failure when the component or its envelope
		/// cannot be found, or when the save fails.
		/// </summary>
		public async Task<Result<string>> SetComponentBuiltByAsync(
			string catalogUid,
			string componentName,
			string scriptKey,
			string version)
		{
			// componentName is not checked here. An empty name is left for the path lookup to
			// reject as not found.
			if (string.IsNullOrEmpty(catalogUid))
				return Result<string>.Failure("SetComponentBuiltByAsync: catalogUid is empty");
			if (string.IsNullOrWhiteSpace(scriptKey))
				return Result<string>.Failure("SetComponentBuiltByAsync: scriptKey is empty");
			if (string.IsNullOrWhiteSpace(version))
				return Result<string>.Failure("SetComponentBuiltByAsync: version is empty");

			try
			{
				var envelopePath = await ResolveComponentEnvelopePathAsync(catalogUid, componentName);
				if (envelopePath == null)
				{
					return Result<string>.Failure(
						"SetComponentBuiltByAsync: component '" + componentName + "' not found in project");
				}

				var loadResult = await RequestEnvelopeAsync(catalogUid, envelopePath, RequestPriority.Medium);
				if (!loadResult.IsSuccess || loadResult.Value == null)
				{
					return Result<string>.Failure(
						"SetComponentBuiltByAsync: envelope not loaded for '" + componentName + "': " + loadResult.Error);
				}

				var envelope = loadResult.Value;
				// A missing builtBy dictionary is created here so the first stamp on a component
				// succeeds. Stamping a key that is already present replaces its version.
				envelope.builtBy ??= new Dictionary<string, string>();
				envelope.builtBy[scriptKey] = version;

				// The envelope is saved under the "gameproject" scope, the same scope used when
				// renaming envelopes.
				var saveResult = await SaveEnvelopeAsync(catalogUid, "gameproject", envelopePath, envelope);
				if (!saveResult.IsSuccess)
				{
					return Result<string>.Failure(
						"SetComponentBuiltByAsync: envelope save failed for '" + componentName + "': " + saveResult.Error);
				}

				DLogger.Log(this,
					$"[CatalogService] Stamped '{componentName}' builtBy[{scriptKey}] = {version}");
				return Result<string>.Success(
					$"stamped '{componentName}' builtBy[\"{scriptKey}\"] = \"{version}\"");
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, "[CatalogService] SetComponentBuiltByAsync error: " + ex.Message);
				return Result<string>.Failure("SetComponentBuiltByAsync exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns the current ``builtBy`` dictionary for a single
		/// component, serialized as a JSON object.
		/// </summary>
		public async Task<Result<string>> GetComponentBuiltByAsync(
			string catalogUid,
			string componentName)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return Result<string>.Failure("GetComponentBuiltByAsync: catalogUid is empty");

			try
			{
				var envelopePath = await ResolveComponentEnvelopePathAsync(catalogUid, componentName);
				if (envelopePath == null)
				{
					return Result<string>.Failure(
						"GetComponentBuiltByAsync: component '" + componentName + "' not found in project");
				}

				var loadResult = await RequestEnvelopeAsync(catalogUid, envelopePath, RequestPriority.Medium);
				if (!loadResult.IsSuccess || loadResult.Value == null)
				{
					return Result<string>.Failure(
						"GetComponentBuiltByAsync: envelope not loaded for '" + componentName + "': " + loadResult.Error);
				}

				// "found" is always true in a success payload. Every not-found or load-failure
				// path returns a failure before this point.
				var payload = new
				{
					found = true,
					name = componentName,
					builtBy = loadResult.Value.builtBy ?? new Dictionary<string, string>(),
				};
				return Result<string>.Success(JsonConvert.SerializeObject(payload));
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, "[CatalogService] GetComponentBuiltByAsync error: " + ex.Message);
				return Result<string>.Failure("GetComponentBuiltByAsync exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Walks every allowed envelope in the ``projects`` folder manifest
		/// and returns the merged ``builtBy`` dictionaries (later entries
		/// overwrite earlier ones with the same key).
		/// </summary>
		public async Task<Dictionary<string, string>> GetProjectBuiltStampsAsync(string catalogUid)
		{
			var stamps = new Dictionary<string, string>();
			if (string.IsNullOrEmpty(catalogUid)) return stamps;

			try
			{
				var manifest = await GetFolderManifestAsync(catalogUid, "projects");
				// A missing manifest gives an empty result rather than an error.
				if (manifest?.folderAssets == null) return stamps;

				foreach (var asset in manifest.folderAssets)
				{
					if (asset == null || string.IsNullOrEmpty(asset.assetPath)) continue;
					// Soft-deleted components stay in the manifest under "__deleted__" and are
					// left out here. The comparison is exact and case-sensitive.
					if (asset.folderUid == "__deleted__") continue;
					if (!IsAllowedManifestEnvelope(asset.assetPath)) continue;

					var envelopeResult = await RequestEnvelopeAsync(catalogUid, asset.assetPath, RequestPriority.Medium);
					// One envelope that fails to load is skipped rather than failing the whole
					// report, so the result can be partial.
					if (!envelopeResult.IsSuccess) continue;

					if (envelopeResult.Value?.builtBy != null)
					{
						foreach (var kvp in envelopeResult.Value.builtBy)
							stamps[kvp.Key] = kvp.Value;
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception is logged, and the stamps gathered so far are still returned.
				DLogger.LogWarning(this, "[CatalogService] GetProjectBuiltStampsAsync: " + ex.Message);
			}

			return stamps;
		}

		// =============================================
		// Default Thumbnail & Card Back Helpers
		// =============================================

		/// <summary>
		/// Add a default thumbnail for envelope type from envelope icon mapping.
		/// Uses the platform-registered icon provider; silently skips when absent.
		/// </summary>
		private async Task TryAddDefaultThumbnailAsync(ILibraryDataManager ldm, string catalogUid, string envelopeId, EnvelopeUtility.GenericEnvelope env, string iconType)
		{
			// With no icon provider registered, this does nothing and raises no error.
			if (m_IconProvider == null) return;

			try
			{
				// Get default icon bytes from platform-owned provider
				var defaultThumbnailBytes = await m_IconProvider.GetIconBytesForTypeAsync(iconType);
				if (defaultThumbnailBytes is { Length: > 0 }) s_DefaultIconBytes[iconType] = defaultThumbnailBytes;

				// An empty icon is treated as no icon. Nothing is written and no asset is
				// recorded.
				if (defaultThumbnailBytes == null || defaultThumbnailBytes.Length == 0)
				{
					DLogger.LogWarning(this, $"[CatalogService] No default icon available for type '{iconType}'");
					return;
				}

				// Save thumbnail
				var thumbnailPath = EnvelopePaths.ComposeThumbnailPath(envelopeId);
				var thumbSaved = await ldm.CreateBytes(catalogUid, thumbnailPath, defaultThumbnailBytes);
				// The thumbnail asset is recorded on the envelope only after its bytes were
				// stored, so the envelope never points at a missing file.
				if (thumbSaved)
				{
					EnvelopeUtility.EnsureAsset(env, EnvelopeRole.Thumbnail, "image/png", "png",
						defaultThumbnailBytes.Length, thumbnailPath);
					DLogger.Log(this, $"[CatalogService] Added default thumbnail: {thumbnailPath} ({defaultThumbnailBytes.Length} bytes)");
				}
				else
				{
					DLogger.LogWarning(this, $"[CatalogService] Failed to save default thumbnail: {thumbnailPath}");
				}
			}
			catch (Exception ex)
			{
				// Failures are logged only. A missing thumbnail never stops the caller.
				DLogger.LogWarning(this, $"[CatalogService] TryAddDefaultThumbnailAsync error for '{iconType}': {ex.Message}");
			}
		}

		/// <summary>
		/// Seeds a card definition's back face with the system default Card Back image
		/// matching the card's aspect ratio. Returns true when an
		/// image element was added to BackLayoutData. Silently skips when no provider
		/// is registered or no default back is available for the aspect.
		/// </summary>
		private async Task<bool> TryAddDefaultBackImageAsync(
			ILibraryDataManager ldm,
			string catalogUid,
			CardDefinition cardDef)
		{
			if (m_DefaultCardBackProvider == null) return false;

			try
			{
				var size = cardDef.SizeData;
				// This rejects missing or non-positive sizes before the division below can divide
				// by zero.
				if (size == null || size.Width <= 0f || size.Height <= 0f) return false;

				// Width over height. For example, a 63 × 88 mm card gives 0.716.
				var cardAspect = size.Width / size.Height;
				var pick = await m_DefaultCardBackProvider.GetDefaultBackForAspectRatioAsync(cardAspect);
				// A null pick or empty bytes means no default back exists for this aspect. Nothing
				// is added.
				if (pick == null || pick.Bytes == null || pick.Bytes.Length == 0) return false;

				var assetDisplayName = System.IO.Path.GetFileNameWithoutExtension(pick.FileName);

				// Reuse an existing image envelope inside this catalog when one
				// already carries the same DisplayName.
				var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, RequestPriority.Medium);
				// Reusing a match by display name avoids uploading the same default back again on
				// each new card.
				var assetPath = FindExistingImageEnvelopePath(manifest, assetDisplayName);
				if (assetPath != null)
				{
					DLogger.Log(this,
						$"[CatalogService] Reusing existing default back envelope '{assetPath}' for '{assetDisplayName}'");
				}
				else
				{
					// Upload the source bytes into the catalog's gameproject
					// images folder.
					assetPath = await ldm.UploadAssetAsync(
						catalogUid,
						"gameproject",
						pick.Bytes,
						pick.FileName,
						"images");

					// Without a stored path no texture guid can be built, so seeding stops and
					// BackLayoutData is unchanged.
					if (string.IsNullOrEmpty(assetPath))
					{
						DLogger.LogWarning(this,
							"[CatalogService] Default back upload returned empty path; skipping back-face seeding");
						return false;
					}
				}

				// The guid is the catalog uid and the asset path joined by "/". For example, "c1"
				// and "images/back.image.file" give "c1/images/back.image.file".
				var assetGuid = $"{catalogUid}/{assetPath}";

				var imageElement = new ImageElementData
				{
					ElementId = Guid.NewGuid().ToString(),
					ElementName = Localization.Localizer.Get("card_back_image_layer_name"),
					BlockType = BlockType.Image,
					Anchor = CardAnchorPoint.TopLeft,
					PositionX = LengthValue.FromMillimeters(0f),
					PositionY = LengthValue.FromMillimeters(0f),
					Width = LengthValue.FromMillimeters(size.Width),
					Height = LengthValue.FromMillimeters(size.Height),
					IsVisible = true,
					TextureGuid = assetGuid,
					AssetDisplayName = assetDisplayName,
					UseDisplaySize = false,
					ContentScaleMode = 2
				};

				imageElement.UpdateNaturalSizing(pick.WidthPixels, pick.HeightPixels, 300f);

				// Nothing is saved here. The caller owns persisting cardDef with the added
				// element.
				cardDef.BackLayoutData.Elements.Add(imageElement);
				DLogger.Log(this,
					$"[CatalogService] Seeded back face with '{pick.FileName}' " +
					$"(image aspect {pick.AspectRatio:F3}, card aspect {cardAspect:F3})");
				return true;
			}
			catch (Exception ex)
			{
				DLogger.LogWarning(this, $"[CatalogService] TryAddDefaultBackImageAsync error: {ex.Message}");
				return false;
			}
		}

		// =============================================
		// Asset Manifest Management
		// =============================================

		/// <summary>
		/// Walks a catalog's folder manifest for an image asset envelope whose
		/// DisplayName matches the candidate. Skips entries in the deleted folder.
		/// Returns the asset path on hit, or null when no existing entry matches.
		/// </summary>
		private static string FindExistingImageEnvelopePath(
			LibraryFolderManifest manifest,
			string displayName)
		{
			if (manifest?.folderAssets == null || string.IsNullOrEmpty(displayName)) return null;

			foreach (var asset in manifest.folderAssets)
			{
				if (asset == null || string.IsNullOrEmpty(asset.assetPath)) continue;
				// Deleted entries are skipped so a soft-deleted image is never reused as a back.
				if (string.Equals(asset.folderUid, "__deleted__", StringComparison.OrdinalIgnoreCase)) continue;
				// Only image envelopes are considered, so a component with the same display name
				// cannot match.
				if (!asset.assetPath.EndsWith(".image.file", StringComparison.OrdinalIgnoreCase)) continue;

				if (string.Equals(asset.displayName, displayName, StringComparison.OrdinalIgnoreCase))
				{
					return asset.assetPath;
				}
			}

			return null;
		}

		/// <summary>
		/// Add an asset to the folder manifest that was just saved.
		/// </summary>
		private async Task<bool> AddAssetToManifestAsync(
			ILibraryDataManager ldm,
			string catalogUid,
			string envelopePath,
			string displayName,
			EnvelopeType assetType)
		{
			DLogger.Log(this,
				$"[CatalogService] AddAssetToManifestAsync START: catalog={catalogUid}, path={envelopePath}, name={displayName}, type={assetType}");

			// Reload manifest to get latest state
			var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, RequestPriority.Medium);
			if (manifest?.folderAssets == null)
			{
				DLogger.LogError(this, $"[CatalogService] AddAssetToManifestAsync: Failed to reload manifest for {catalogUid}");
				return false;
			}

			DLogger.Log(this,
				$"[CatalogService] AddAssetToManifestAsync: Manifest loaded with {manifest.folderAssets.Count} existing assets");

			// Fast path: asset already tracked. Skip the duplicate entry.
			foreach (var existing in manifest.folderAssets)
			{
				// Matching ignores case. An already-tracked path returns true without saving, so
				// repeated calls add no duplicate entries.
				if (existing != null && string.Equals(existing.assetPath, envelopePath, StringComparison.OrdinalIgnoreCase))
				{
					DLogger.Log(this, $"[CatalogService] Asset already in manifest: {envelopePath}");
					return true;
				}
			}

			// With no root folder known, the entry is filed under an empty folder uid rather than
			// failing.
			var rootFolderUid = GetRootFolderUid(catalogUid) ?? string.Empty;
			DLogger.Log(this, $"[CatalogService] AddAssetToManifestAsync: rootFolderUid={rootFolderUid}");

			// Add new asset entry
			var newAsset = new LibraryFolderAsset
			{
				assetPath = envelopePath,
				assetType = assetType.ToString(),
				displayName = displayName,
				folderUid = rootFolderUid
			};

			manifest.folderAssets.Add(newAsset);
			// The timestamp is updated only on the path that actually changes the manifest.
			manifest.ModifiedAt = DateTime.UtcNow;

			DLogger.Log(this,
				$"[CatalogService] AddAssetToManifestAsync: Saving manifest with {manifest.folderAssets.Count} assets (added '{displayName}')");

			// Save manifest
			var saveResult = await ldm.SaveFolderManifestAsync(catalogUid, manifest);
			DLogger.Log(this,
				$"[CatalogService] AddAssetToManifestAsync: SaveFolderManifestAsync returned {saveResult}");

			return saveResult;
		}

		// =============================================
		// Component Operations
		// =============================================

		/// <summary>
		/// Rename a component by updating its DisplayName in the folder manifest.
		/// Optional <paramref name="store"/> participates in the deck store's
		/// Acquire→Mutate→Release flow for deck definition components.
		/// </summary>
		public async Task<bool> RenameComponentAsync(string catalogUid, string assetPath, string newName, Storage.DeckDefinitionStore store = null)
		{
			// Empty inputs return false before any I/O is done.
			if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath) || string.IsNullOrEmpty(newName))
				return false;

			try
			{
				var ldm = GetLibraryDataManager();
				if (ldm == null)
				{
					DLogger.LogWarning(this, "[CatalogService] RenameComponentAsync: LibraryDataManager unavailable");
					return false;
				}

				// Load the envelope file JSON bytes, update the "name" field, and save back
				var envBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, assetPath);
				// A missing or empty envelope file is not an error. The rename still goes on to
				// update the manifest.
				if (envBytes != null && envBytes.Length > 0)
				{
					var envJson = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(envBytes));
					envJson["name"] = newName;

					var updatedJson = envJson.ToString(Newtonsoft.Json.Formatting.None);
					var updatedBytes = System.Text.Encoding.UTF8.GetBytes(updatedJson);

					var saved = await ldm.SaveBytesAsync(catalogUid, "gameproject", assetPath, updatedBytes);
					// A failed envelope save is only logged. The manifest rename below still runs
					// and can return true.
					if (!saved)
					{
						DLogger.LogWarning(this, $"[CatalogService] RenameComponentAsync: Failed saving envelope for '{assetPath}'");
					}
				}

				// Update manifest DisplayName
				var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, RequestPriority.Medium);
				if (manifest?.folderAssets == null)
				{
					DLogger.LogWarning(this, $"[CatalogService] RenameComponentAsync: Manifest not found for '{catalogUid}'");
					return false;
				}

				var found = false;
				foreach (var asset in manifest.folderAssets)
				{
					if (asset != null && string.Equals(asset.assetPath, assetPath, StringComparison.OrdinalIgnoreCase))
					{
						asset.displayName = newName;
						found = true;
						// Only the first entry matching the path, ignoring case, is renamed.
						break;
					}
				}

				if (!found)
				{
					DLogger.LogWarning(this, $"[CatalogService] RenameComponentAsync: Entry not found in manifest for '{assetPath}'");
					return false;
				}

				var saved2 = await ldm.SaveFolderManifestAsync(catalogUid, manifest);
				if (!saved2)
				{
					DLogger.LogError(this, "[CatalogService] RenameComponentAsync: Failed to save manifest");
					return false;
				}

				// Sync deck definition DeckName if this is a deck definition component
				if (EnvelopePaths.GetEnvelopeType(assetPath).GetValueOrDefault() == EnvelopeType.DeckComposer)
				{
					try
					{
						if (store != null)
						{
							// Acquire and Release must pair. Release sits in finally so a throwing
							// mutate does not leave the deck acquired.
							var deckDef = await store.AcquireAsync(catalogUid, assetPath);
							try
							{
								// The mutate is skipped when the name already matches, to avoid a
								// needless write.
								if (deckDef.DeckName != newName)
								{
									await store.MutateAsync(
										catalogUid,
										assetPath,
										d => d.DeckName = newName,
										"rename-component");
								}
							}
							finally
							{
								store.Release(catalogUid, assetPath);
							}
						}
						else
						{
							// With no store given, the deck definition is loaded and saved
							// directly, and only when its name differs.
							var deckDef = await LoadDeckDefinitionAsync(catalogUid, assetPath);
							if (deckDef != null && deckDef.DeckName != newName)
							{
								deckDef.DeckName = newName;
								await SaveDeckDefinitionAsync(catalogUid, assetPath, deckDef);
							}
						}
					}
					catch (Exception deckEx)
					{
						DLogger.LogWarning(this, $"[CatalogService] RenameComponentAsync: deck def sync failed for '{assetPath}': {deckEx.Message}");
					}
				}

				DLogger.Log(this, $"[CatalogService] Renamed '{assetPath}' to '{newName}'");
				return true;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, "[CatalogService] RenameComponentAsync error: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Delete a component by moving it to the '__deleted__' folder in the folder manifest.
		/// The asset remains on disk; only its manifest entry is moved.
		/// </summary>
		public async Task<bool> DeleteComponentAsync(
			string catalogUid,
			string assetPath,
			IProgress<OperationProgress> progress = null)
		{
			(await GetAssetSetupReferencesAsync(catalogUid, assetPath))
				.RequireDeletionAllowed(force: false);

			// The reference check above runs outside this try. Anything it throws reaches the
			// caller instead of becoming a false return.
			try
			{
				var ldm = GetLibraryDataManager();
				if (ldm == null)
				{
					DLogger.LogError(this, "[CatalogService] DeleteComponentAsync: LibraryDataManager not available");
					return false;
				}

				progress?.Report(new OperationProgress
				{
					CurrentStep = 0,
					TotalSteps = 2,
					StatusText = "Loading manifest..."
				});

				// Load the manifest
				var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, RequestPriority.Medium);
				if (manifest?.folderAssets == null)
				{
					DLogger.LogError(this, $"[CatalogService] DeleteComponentAsync: Failed to load manifest for {catalogUid}");
					return false;
				}

				// Find the asset entry
				var assetEntry = manifest.folderAssets.FirstOrDefault(a => a != null && a.assetPath == assetPath);
				if (assetEntry == null)
				{
					DLogger.LogWarning(this, $"[CatalogService] DeleteComponentAsync: Asset not found in manifest: {assetPath}");
					return false;
				}

				progress?.Report(new OperationProgress
				{
					CurrentStep = 1,
					TotalSteps = 2,
					StatusText = "Updating manifest..."
				});

				// Move to deleted folder, remembering the original folder
				assetEntry.originalFolderUid = assetEntry.folderUid;
				assetEntry.folderUid = "__deleted__";
				// The entry now points at "__deleted__", so that folder's definition is ensured in
				// the same manifest before it is saved.
				EnsureDeletedFolderDefinition(manifest);
				manifest.ModifiedAt = DateTime.UtcNow;

				// Save manifest
				var saveResult = await ldm.SaveFolderManifestAsync(catalogUid, manifest);
				// On a failed save the in-memory manifest has already been changed but nothing is
				// persisted. False is returned.
				if (!saveResult)
				{
					DLogger.LogError(this, "[CatalogService] DeleteComponentAsync: Failed to save manifest after deletion");
					return false;
				}

				progress?.Report(new OperationProgress
				{
					CurrentStep = 2,
					TotalSteps = 2,
					StatusText = "Completed"
				});

				DLogger.Log(this, $"[CatalogService] Deleted component: {assetPath} (moved to __deleted__)");
				return true;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, "[CatalogService] DeleteComponentAsync error: " + ex.Message);
				return false;
			}
		}
	}
}
