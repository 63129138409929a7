using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Storage;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
	/// <summary>
	/// CatalogService partial class - CardInstance artifact and asset operations,
	/// custom card size envelope operations and card template deletion.
	/// </summary>
	public partial class CatalogService : IDiagnosticProvider
	{
		// ─────────────────────────────────────────────────────────────
		//  Card Instance Artifact Operations
		// ─────────────────────────────────────────────────────────────

		/// <summary>
		/// Save a card image PNG to the deck envelope and register it as a CardImage asset.
		/// </summary>
		/// <param name="catalogUid">Catalog UID</param>
		/// <param name="deckEnvelopePath">Path to the deck envelope</param>
		/// <param name="cardPngPath">Path to save the PNG</param>
		/// <param name="pngBytes">PNG byte content</param>
		public async Task<bool> SaveCardImageToDeckComposerAsync(string catalogUid, string deckEnvelopePath, string cardPngPath, byte[] pngBytes)
		{
			if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckEnvelopePath) || 
				string.IsNullOrEmpty(cardPngPath) || pngBytes == null || pngBytes.Length == 0)
			{
				DLogger.LogError(this, "[CatalogService] SaveCardImageToDeckComposerAsync: Invalid parameters");
				return false;
			}

			try
			{
				var ldm = GetLibraryDataManager();
				if (ldm == null) return false;

				// Save PNG to file
				bool saved = await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", cardPngPath, pngBytes);
				// If the file write fails, the envelope is left untouched, so it never points at
				// an unsaved image.
				if (!saved) return false;

				// Update deck envelope with CardImage asset
				string fileExt = System.IO.Path.GetExtension(cardPngPath);
				// A path without an extension is registered as a PNG.
				if (string.IsNullOrEmpty(fileExt)) fileExt = ".png";

				return await AddAssetToEnvelopeInternalAsync(catalogUid, deckEnvelopePath, 
					cardPngPath, EnvelopeRole.CardImage, 
					EnvelopeUtility.ComputeContentTypeFromExt(fileExt), fileExt, pngBytes.Length);
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] Exception saving card image: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Remove card image(s) from the deck envelope by path.
		/// </summary>
		/// <param name="catalogUid">Catalog UID</param>
		/// <param name="deckEnvelopePath">Path to the deck envelope</param>
		/// <param name="cardImagePaths">List of card image paths to remove</param>
		/// <returns>Number of card image assets removed</returns>
		public async Task<int> RemoveCardImagesFromEnvelopeAsync(string catalogUid, string deckEnvelopePath, List<string> cardImagePaths)
		{
			if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckEnvelopePath) || 
				cardImagePaths == null || cardImagePaths.Count == 0)
			{
				return 0;
			}

			try
			{
				var ldm = GetLibraryDataManager();
				if (ldm == null) return 0;

				// Load deck envelope
				var loadResult = await RequestEnvelopeAsync(catalogUid, deckEnvelopePath, 
					RequestPriority.Medium);
				if (!loadResult.IsSuccess || loadResult.Value == null) return 0;

				var envelope = loadResult.Value;
				int removedCount = 0;

				// Filter out CardImage assets matching the paths
				if (envelope.assets != null)
				{
					var cardImagePathSet = new HashSet<string>(cardImagePaths, StringComparer.OrdinalIgnoreCase);
					string cardImageRole = EnvelopeRole.CardImage.ToRoleString();

					var filteredAssets = new List<EnvelopeUtility.EnvelopeAsset>(envelope.assets);
					int originalCount = filteredAssets.Count;
					
					// A match needs both the CardImage role and a path in the set; assets with
					// another role at the same path are kept. Null entries are skipped, not
					// removed.
					filteredAssets.RemoveAll(a => 
						a != null && 
						string.Equals(a.role, cardImageRole, StringComparison.OrdinalIgnoreCase) && 
						cardImagePathSet.Contains(a.storagePath));
					
					// The count difference is the number removed, e.g. 10 assets with 3 matching
					// gives 3; the envelope is saved and files deleted only when this is above
					// zero.
					removedCount = originalCount - filteredAssets.Count;
					envelope.assets = filteredAssets.ToArray();
					EnvelopeUtility.UpdateModified(envelope);
				}

				// Save updated envelope and delete PNG files
				if (removedCount > 0)
				{
					// The envelope is saved before the files are deleted, so it never lists an
					// image whose file is already gone; if the save fails, no files are deleted.
					var saveResult = await SaveEnvelopeAsync(catalogUid, "gameproject", deckEnvelopePath, envelope);
					if (!saveResult.IsSuccess)
					{
						DLogger.LogError(this, $"[CatalogService] RemoveCardImagesFromEnvelopeAsync: failed to save envelope: {deckEnvelopePath}");
						return 0;
					}

					// Also delete the actual PNG files
					foreach (string cardImagePath in cardImagePaths)
					{
						if (!string.IsNullOrEmpty(cardImagePath))
						{
							try
							{
								await ldm.DeleteAssetAsync(catalogUid, "GameProject", cardImagePath);
							}
							catch { }
						}
					}
				}

				return removedCount;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] RemoveCardImagesFromEnvelopeAsync exception: {ex.Message}");
				return 0;
			}
		}

		#region CardInstance Asset Helpers

		/// <summary>
		/// Internal helper to add an asset to an envelope's assets array.
		/// </summary>
		private async Task<bool> AddAssetToEnvelopeInternalAsync(string catalogUid, string envelopePath, 
			string assetPath, EnvelopeRole role, string contentType, string ext, long byteSize)
		{
			try
			{
				var loadResult = await RequestEnvelopeAsync(catalogUid, envelopePath, 
					RequestPriority.Medium);
				if (!loadResult.IsSuccess || loadResult.Value == null)
				{
					DLogger.LogError(this, $"[CatalogService] Failed to load envelope: {envelopePath}");
					return false;
				}

				var envelope = loadResult.Value;

				// Check if asset already exists
				string roleString = role.ToRoleString();
				// Stored extensions have no leading dot, so ".png" is compared as "png".
				string cleanExt = string.IsNullOrEmpty(ext) ? "" : ext.TrimStart('.');
				
				var existingAsset = envelope.assets?.FirstOrDefault(a => 
					a != null && 
					string.Equals(a.role, roleString, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(a.storagePath, assetPath, StringComparison.OrdinalIgnoreCase));
				
				// Skip the save only when role, path, content type and extension all already
				// match; for Thumbnail the envelope's thumbnailPath must also point at this asset.
				if (existingAsset != null &&
					string.Equals(existingAsset.contentType, contentType, StringComparison.Ordinal) &&
					string.Equals(existingAsset.ext, cleanExt, StringComparison.Ordinal) &&
					(role != EnvelopeRole.Thumbnail || string.Equals(envelope.thumbnailPath, assetPath, StringComparison.OrdinalIgnoreCase)))
				{
					return true; // Already registered, save the I/O
				}

				// Use ensure helper to add/update asset
				EnvelopeUtility.EnsureAsset(envelope, role, contentType, ext, byteSize, assetPath);

				// Save envelope
				var saved = await SaveEnvelopeAsync(catalogUid, "gameproject", envelopePath, envelope);
				return saved.IsSuccess;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] Exception adding asset to envelope: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Internal helper to remove an asset from an envelope's assets array.
		/// </summary>
		private async Task<bool> RemoveAssetFromEnvelopeInternalAsync(string catalogUid, string envelopePath, 
			string assetPath)
		{
			try
			{
				var loadResult = await RequestEnvelopeAsync(catalogUid, envelopePath, 
					RequestPriority.Medium);
				if (!loadResult.IsSuccess || loadResult.Value == null)
				{
					return false;
				}

				var envelope = loadResult.Value;

				// Remove asset if it exists
				if (envelope.assets != null)
				{
					var filteredAssets = new List<EnvelopeUtility.EnvelopeAsset>(envelope.assets);
					// Unlike card image removal, this matches on exact case-sensitive path and any
					// role. The envelope is saved even when nothing was removed.
					filteredAssets.RemoveAll(a => a != null && a.storagePath == assetPath);
					envelope.assets = filteredAssets.ToArray();
					EnvelopeUtility.UpdateModified(envelope);
				}

				// Save envelope
				var saved = await SaveEnvelopeAsync(catalogUid, "gameproject", envelopePath, envelope);
				return saved.IsSuccess;
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] Exception removing asset from envelope: {ex.Message}");
				return false;
			}
		}

		#endregion

		// ─────────────────────────────────────────────────────────────
		//  Card Size Envelope Operations
		// ─────────────────────────────────────────────────────────────

		/// <summary>
		/// Create a new custom card size envelope.
		/// Returns the envelope path.
		/// </summary>
		/// <param name="catalogUid">Catalog UID</param>
		/// <param name="sizeName">Display name for the card size</param>
		/// <param name="cardSize">Fully populated CardSizeData to embed as cardsize.definition.json</param>
		public async Task<Result<string>> CreateCustomCardSizeAsync(string catalogUid, string sizeName, CardSizeData cardSize)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return Result<string>.Failure("Missing catalogUid");

			if (cardSize == null)
				return Result<string>.Failure("CardSizeData is null");

			if (m_DataManager == null)
				return Result<string>.Failure("LibraryDataManager not available");

			if (m_JsonSerializer == null)
				return Result<string>.Failure("IJsonSerializer not configured");

			try
			{
				// 1. Generate a fresh envelope ID for this custom card size
				string envelopeId = System.Guid.NewGuid().ToString();

				// 2. Serialize the CardSizeData as the companion definition file
				string definitionJson = m_JsonSerializer.Serialize(cardSize, true);
				byte[] definitionBytes = Encoding.UTF8.GetBytes(definitionJson);

				// 3. Save the definition file into the envelope's own asset folder
				string definitionPath = EnvelopePaths.ComposeCardSizeDefinitionPath(envelopeId);
				// The definition is written before the envelope so a saved envelope never names a
				// missing definition file; if the envelope save fails, the definition file
				// remains.
				await m_DataManager.UpdateBytes(catalogUid, definitionPath, definitionBytes);

				// 4. Build the envelope with CardSizeDefinition asset role
				string authorUserId = GetCurrentUserId() ?? string.Empty;
				var envelope = EnvelopeUtility.CreateCardSizeEnvelope(
					envelopeId, sizeName, definitionPath, definitionBytes.Length, authorUserId, catalogUid);

				// 5. Save the envelope JSON file
				string envelopePath = EnvelopePaths.ComposeCardSizeEnvelopePath(envelopeId);
				Result<bool> saveResult = await SaveEnvelopeAsync(catalogUid, "gameproject", envelopePath, envelope);

				if (!saveResult.IsSuccess)
					return Result<string>.Failure($"Failed to save card size envelope: {saveResult.Error}");

				return Result<string>.Success(envelopePath);
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] CreateCustomCardSizeAsync error: {ex.Message}");
				return Result<string>.Failure($"Exception creating custom card size: {ex.Message}");
			}
		}

		/// <summary>
		/// Load all custom card sizes from the catalog's asset manifest.
		/// Filters OwnAssets for .cardsize.file extensions and deserializes each into CardSizeData.
		/// </summary>
		/// <param name="catalogUid">Catalog UID</param>
		public async Task<Result<List<CustomCardSizeEntry>>> LoadCustomCardSizesAsync(string catalogUid)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return Result<List<CustomCardSizeEntry>>.Failure("Missing catalogUid");

			if (m_DataManager == null)
				return Result<List<CustomCardSizeEntry>>.Failure("LibraryDataManager not available");

			if (m_JsonSerializer == null)
				return Result<List<CustomCardSizeEntry>>.Failure("IJsonSerializer not configured");

			try
			{
				var entries = new List<CustomCardSizeEntry>();

				// 1. Get the catalog's own assets manifest
				var manifest = await m_DataManager.GetAssetsManifestAsync(catalogUid, "gameproject");

				// An empty or missing manifest yields success with an empty list, not failure.
				if (manifest?.OwnAssets == null || manifest.OwnAssets.Count == 0)
					return Result<List<CustomCardSizeEntry>>.Success(entries);

				// 2. Filter for .cardsize.file extensions
				var cardSizeEnvelopePaths = manifest.OwnAssets
					.Where(a => a.AssetPath.EndsWith(".cardsize.file", StringComparison.OrdinalIgnoreCase))
					.Select(a => a.AssetPath)
					.ToList();

				if (cardSizeEnvelopePaths.Count == 0)
					return Result<List<CustomCardSizeEntry>>.Success(entries);

				// 3. Load and parse each card size by resolving the definition from its envelope
				foreach (string envelopePath in cardSizeEnvelopePaths)
				{
					// Any size whose envelope, definition asset or JSON cannot be read is skipped,
					// so one damaged size does not stop the others from loading.
					byte[] envBytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, envelopePath, RequestPriority.Medium);
					if (envBytes == null)
						continue;

					var envelope = EnvelopeUtility.Deserialize(envBytes);
					if (envelope == null)
						continue;

					if (!EnvelopeUtility.TryGetAsset(envelope, EnvelopeRole.CardSizeDefinition, out var defAsset))
						continue;
						
					if (string.IsNullOrEmpty(defAsset?.storagePath))
						continue;

					byte[] cardSizeBytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, defAsset.storagePath, RequestPriority.Medium);
					if (cardSizeBytes == null)
						continue;

					string json = Encoding.UTF8.GetString(cardSizeBytes);
					var cardSize = m_JsonSerializer.Deserialize<CardSizeData>(json);
					if (cardSize != null)
					{
						entries.Add(new CustomCardSizeEntry(cardSize, envelopePath));
					}
				}

				return Result<List<CustomCardSizeEntry>>.Success(entries);
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] LoadCustomCardSizesAsync error: {ex.Message}");
				return Result<List<CustomCardSizeEntry>>.Failure($"Exception loading custom card sizes: {ex.Message}");
			}
		}

		/// <summary>
		/// Delete a custom card size envelope (both the .cardsize.file and its companion .cardsize.definition.json).
		/// </summary>
		/// <param name="catalogUid">Catalog UID</param>
		/// <param name="cardSizeEnvelopePath">Path to the card size envelope file</param>
		public async Task<Result<bool>> DeleteCustomCardSizeAsync(string catalogUid, string cardSizeEnvelopePath)
		{
			if (string.IsNullOrEmpty(catalogUid))
				return Result<bool>.Failure("Missing catalogUid");

			if (string.IsNullOrEmpty(cardSizeEnvelopePath))
				return Result<bool>.Failure("Missing cardSizeEnvelopePath");

			if (m_DataManager == null)
				return Result<bool>.Failure("LibraryDataManager not available");

			try
			{
				// Load the envelope to find the companion definition path
				byte[] envelopeBytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, cardSizeEnvelopePath, RequestPriority.High);

				if (envelopeBytes == null)
					return Result<bool>.Failure("Failed to load card size envelope");

				var envelope = EnvelopeUtility.Deserialize(envelopeBytes);
				if (envelope == null)
					return Result<bool>.Failure("Failed to parse card size envelope");

				// Delete the companion definition file
				if (EnvelopeUtility.TryGetAsset(envelope, EnvelopeRole.CardSizeDefinition, out var defAsset))
				{
					if (!string.IsNullOrEmpty(defAsset?.storagePath))
					{
						await m_DataManager.DeleteAssetAsync(catalogUid, "gameproject", defAsset.storagePath);
					}
				}

				// Delete the envelope file itself
				await m_DataManager.DeleteAssetAsync(catalogUid, "gameproject", cardSizeEnvelopePath);

				return Result<bool>.Success(true);
			}
			catch (Exception ex)
			{
				DLogger.LogError(this, $"[CatalogService] DeleteCustomCardSizeAsync error: {ex.Message}");
				return Result<bool>.Failure($"Exception deleting custom card size: {ex.Message}");
			}
		}

		/// <summary>
		/// Delete a card template and all its associated files (image, ask definition).
		/// Also removes the template from the deck definition's Templates array.
		/// </summary>
		/// <param name="catalogUid">Catalog UID</param>
		/// <param name="deckAssetPath">Path to the deck definition file</param>
		/// <param name="templateEnvelopePath">Path to the template envelope</param>
		/// <param name="store">
		/// Optional serialized deck definition store. When supplied, structural mutations run through
		/// the single-writer queue so a racing struct sync cannot overwrite the removal.
		/// </param>
		/// <param name="onProgress">Optional progress callback (0-100).</param>
		/// <param name="force">
		/// True when the user has confirmed deleting a template that cards depend on.
		/// </param>
		/// <returns>True if template was deleted successfully</returns>
		public async Task<bool> DeleteCardTemplateAsync(string catalogUid, string deckAssetPath,
			string templateEnvelopePath, DeckDefinitionStore store = null, Action<float> onProgress = null,
			bool force = false)
		{
			if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckAssetPath) || string.IsNullOrEmpty(templateEnvelopePath))
			{
				DLogger.LogWarning(this, "[CatalogService] DeleteCardTemplateAsync: missing parameters");
				return false;
			}

			var ldm = GetLibraryDataManager();
			if (ldm == null)
			{
				DLogger.LogWarning(this, "[CatalogService] DeleteCardTemplateAsync: LDM not available");
				return false;
			}

			// The template ID is matched against TemplateId fields in the deck definition and
			// envelope; without it nothing can be found to remove.
			string templateId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);
			if (string.IsNullOrEmpty(templateId))
			{
				DLogger.LogWarning(this, "[CatalogService] DeleteCardTemplateAsync: could not extract templateId");
				return false;
			}

			// Refuse removal of a still-referenced template unless the deletion is forced.
			var references = await GetAssetSetupReferencesAsync(catalogUid, templateEnvelopePath);
			references.RequireDeletionAllowed(force);

			bool deckDefOk = true;
			bool deckEnvOk = true;
			bool templateDeleteOk = true;

			AssetProgress.Report(onProgress, 5f);

			// Cleanup list of rendered card image asset paths that belonged exclusively to the template
			List<string> orphanedImageAssets = null;

			// With a store, the removal goes through the store's queue and is flushed before image
			// cleanup, so the images are deleted only once the definition no longer refers to
			// them.
			if (store != null)
			{
				// Mutate the queue-owned definition so the removal survives a racing struct sync.
				try
				{
					var removed = await store.DeleteTemplateAndGroupAsync(catalogUid, deckAssetPath, templateId);
					await store.FlushAsync(catalogUid, deckAssetPath);
					// Images are cleaned up only for templates whose removal succeeded; if the
					// store call throws, orphanedImageAssets stays null and no images are deleted.
					orphanedImageAssets = removed.ImageAssetPaths;
				}
				catch (Exception ex)
				{
					deckDefOk = false;
					DLogger.LogError(this, $"[CatalogService] DeleteCardTemplateAsync: store-routed update failed: {ex.Message}");
				}
			}
			else
			{
				// Standalone path (no store): read-modify-write the file.
				try
				{
					var deckEnvResult = await RequestEnvelopeAsync(catalogUid, deckAssetPath, RequestPriority.Medium);
					if (deckEnvResult.IsSuccess && deckEnvResult.Value != null &&
					    EnvelopeUtility.TryGetDefinition(deckEnvResult.Value, out var defAsset) &&
					    !string.IsNullOrEmpty(defAsset?.storagePath))
					{
						byte[] deckBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, defAsset.storagePath,
							RequestPriority.Medium);
						if (deckBytes != null && deckBytes.Length > 0)
						{
							var deckData = JObject.Parse(Encoding.UTF8.GetString(deckBytes));
							var templates = deckData["Templates"] as JArray;
							if (templates != null)
							{
								// Walk backwards so RemoveAt does not shift the indexes still to
								// be visited; every entry whose TemplateId matches
								// case-insensitively is removed, so duplicates go too.
								for (int i = templates.Count - 1; i >= 0; i--)
								{
									if (templates[i] is JObject t && string.Equals(t["TemplateId"]?.ToString(), templateId, StringComparison.OrdinalIgnoreCase))
									{
										templates.RemoveAt(i);
									}
								}
							}

							var generationGroups = deckData["GenerationGroups"] as JArray;

							// Orphans must be computed before the matching groups are removed
							// below, because the calculation reads those groups; after removal the
							// template's groups are gone and nothing would be found.
							List<string> pendingOrphans = DeckDefinitionStore.ComputeOrphanedImageAssets(generationGroups, templateId);

							// Remove generation groups referencing this template
							if (generationGroups != null)
							{
								for (int i = generationGroups.Count - 1; i >= 0; i--)
								{
									if (generationGroups[i] is JObject g && string.Equals(g["TemplateId"]?.ToString(), templateId, StringComparison.OrdinalIgnoreCase))
									{
										// Drop thumbnail-version rows referencing the
										// group's now-doomed instances, so no stale rows survive the delete.
										if (deckData["CardThumbnailVersions"] is JObject removedRows)
										{
											var removedInstPaths = g["CardInstancePaths"] as JArray;
											if (removedInstPaths != null)
											{
												foreach (var pt in removedInstPaths)
												{
													string pp = pt?.ToString();
													if (!string.IsNullOrEmpty(pp)) removedRows.Remove(pp);
												}
											}
											if (g["CardInstances"] is JArray inlined)
											{
												foreach (var ct in inlined)
												{
													string cg = (ct as JObject)?["CardGuid"]?.ToString();
													if (!string.IsNullOrEmpty(cg)) removedRows.Remove("cards/" + cg + ".cardInstance.json");
												}
											}
										}
										// The group is removed only after its rows are cleared,
										// because the row keys are read from the group itself.
										generationGroups.RemoveAt(i);
									}
								}
							}

							byte[] savedBytes = Encoding.UTF8.GetBytes(deckData.ToString(Formatting.Indented));
							if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", defAsset.storagePath, savedBytes))
							{
								deckDefOk = false;
								DLogger.LogError(this, "[CatalogService] DeleteCardTemplateAsync: failed to save deck definition");
							}
							else
							{
								// Orphans are adopted only after the definition save succeeds, so
								// image files are never deleted while the saved definition still
								// points at them.
								orphanedImageAssets = pendingOrphans;
							}
						}
					}
				}
				catch (Exception ex)
				{
					deckDefOk = false;
					DLogger.LogError(this, $"[CatalogService] DeleteCardTemplateAsync: failed to update deck definition: {ex.Message}");
				}
			}

			AssetProgress.Report(onProgress, 40f);

			// Delete the template's rendered card images from the deck envelope and from storage.
			if (orphanedImageAssets != null && orphanedImageAssets.Count > 0)
			{
				try
				{
					int removedImages = await RemoveCardImagesFromEnvelopeAsync(catalogUid, deckAssetPath, orphanedImageAssets);
					if (removedImages > 0)
					{
						DLogger.Log(this, $"[CatalogService] DeleteCardTemplateAsync: removed {removedImages} rendered card image(s) of template {templateId}");
					}
				}
				catch (Exception ex)
				{
					DLogger.LogWarning(this, $"[CatalogService] DeleteCardTemplateAsync: rendered card image cleanup failed: {ex.Message}");
				}
			}

			AssetProgress.Report(onProgress, 65f);

			// Remove the template reference from the deck envelope
			try
			{
				byte[] deckEnvBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, deckAssetPath, RequestPriority.High);
				if (deckEnvBytes != null)
				{
					string deckSrc = Encoding.UTF8.GetString(deckEnvBytes);
					string updated = EnvelopeUtility.RemoveTemplateReference(deckSrc, templateId);
					// An empty or null result is taken as nothing to write, so the envelope file
					// is left as it was.
					if (!string.IsNullOrEmpty(updated))
					{
						if (!await ldm.SaveBytesAsync(catalogUid, "gameproject", deckAssetPath, Encoding.UTF8.GetBytes(updated))) deckEnvOk = false;
					}
				}
			}
			catch (Exception ex)
			{
				deckEnvOk = false;
				DLogger.LogError(this, $"[CatalogService] DeleteCardTemplateAsync: failed to update deck envelope: {ex.Message}");
			}

			AssetProgress.Report(onProgress, 85f);

			// Delete template envelope via batch helper
			try
			{
				// The template envelope is deleted last, after the deck no longer references it;
				// groups were already handled above, hence no cascade here.
				var result = await HardDeleteAssetsAsync(catalogUid, "gameproject",
					new[] { templateEnvelopePath }, force: force);
				// Item1 is taken as the number of assets deleted; zero for the single path given
				// means the template was not removed.
				if (result.Item1 == 0) templateDeleteOk = false;
			}
			catch (Exception ex)
			{
				templateDeleteOk = false;
				DLogger.LogError(this, $"[CatalogService] DeleteCardTemplateAsync: failed to delete template: {ex.Message}");
			}

			AssetProgress.Report(onProgress, 100f);

			// All three steps must succeed for true; any failure leaves a partial delete, and the
			// log asks for a retry, which has to tolerate the steps that already ran.
			if (deckDefOk && deckEnvOk && templateDeleteOk)
			{
				DLogger.Log(this, $"[CatalogService] Deleted card template: {templateEnvelopePath} from deck {deckAssetPath}");
				return true;
			}

			DLogger.LogError(this, $"[CatalogService] DeleteCardTemplateAsync: INCOMPLETE delete of {templateEnvelopePath} " +
				$"(deckDef={(deckDefOk ? "ok" : "FAILED")}, deckEnvelope={(deckEnvOk ? "ok" : "FAILED")}, templateDelete={(templateDeleteOk ? "ok" : "FAILED")}) " +
				$"— catalog may reference a half-deleted template; retry the delete.");
			return false;
		}
	}
}
