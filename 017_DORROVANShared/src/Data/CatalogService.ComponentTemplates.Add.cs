#pragma warning disable CS1591

namespace DORROVAN.Shared.Data;

using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;

using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Service for interacting with the CatalogsMgr catalogs.
/// </summary>
public partial class CatalogService : IDiagnosticProvider
{
	/// <summary>
	/// Adds a new component template to the component-templates catalog: snapshots the
	/// project's files into a new template folder, stores the cover and records the entry
	/// in the templates index. Written files are removed again when the index does not
	/// list the entry.
	/// </summary>
	public async Task<(TemplateWriteOutcome Outcome, ComponentTemplateInfo? Entry)> AddComponentTemplateAsync(
		string projectUid, string rootEnvelopePath, byte[]? customCover, ComponentTemplateMetadata metadata,
		TemplateCategory category)
	{
		var (writeApi, catalogUid) = await TemplatesCatalogAsync();
		if (writeApi is null || catalogUid is null)
			return (TemplateWriteOutcome.NoCatalog, null);

		var ldm = GetLibraryDataManager();
		if (ldm is null)
			return (TemplateWriteOutcome.Failed, null);
		var av = writeApi.GetAssetsApi();

		// Checked before anything is written, so a missing grant leaves no files behind.
		if (!await AcquireTemplatesGrantAsync(writeApi, catalogUid))
			return (TemplateWriteOutcome.NotAllowed, null);

		var id = NewTemplateId();
		var folder = TemplateFolder(id);
		var templateUid = ComponentTemplateSnapshot.TemplateUid(id);
		// Every destination path is recorded before its save starts, so a save that throws partway
		// still has its path listed for cleanup.
		var written = new List<string>();
		try
		{
			// Snapshot the origin story and every file it depends on.
			var manifest = await ldm.GetAssetsManifestAsync(projectUid, "gameproject");
			// Null or empty asset paths are dropped; a missing manifest yields an empty list
			// rather than an error.
			var definitionAssets = manifest?.OwnAssets?.Select(a => a.AssetPath)
				.Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>();
			var snap = await ComponentTemplateSnapshot.BuildAsync(
				definitionAssets,
				p => ldm.RequestBytesAndWaitAsync(projectUid, p),
				rootEnvelopePath, projectUid, templateUid);

			foreach (var (rel, data) in snap.Files)
			{
				var destPath = folder + rel;
				written.Add(destPath);
				await av.SaveBinaryAssetAsync(catalogUid, destPath, data);
			}
			string? coverRel = null;
			// A custom cover wins; otherwise the snapshot's own cover file is reused. Zero-length
			// bytes count as no cover, so the row's Cover stays null.
			var coverBytes = customCover ?? (snap.CoverPath is not null ? snap.Files[snap.CoverPath] : null);
			if (coverBytes is { Length: > 0 })
			{
				coverRel = folder + "_cover" + ImageExt(coverBytes);
				written.Add(coverRel);
				await av.SaveBinaryAssetAsync(catalogUid, coverRel, coverBytes);
			}

			var row = new TemplateRow
			{
				Id = id,
				Category = category,
				Name = metadata.Name,
				Description = metadata.Description,
				Visibility = metadata.Visibility,
				TemplateUid = templateUid,
				RootEnvelope = snap.RootEnvelope,
				Files = snap.Files.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
				Cover = coverRel,
				SourceProjectUid = projectUid,
				SourceAssetPath = rootEnvelopePath,
				DiceSides = snap.DiceSides,
				CardCount = snap.CardCount,
				CreatedBy = GetCurrentUserId() ?? string.Empty,
				CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
			};

			// Re-grant right before the index write itself.
			TemplateWriteOutcome indexOutcome;
			// The grant is taken again after the file uploads, so the index write does not depend
			// on the grant taken before them.
			if (await AcquireTemplatesGrantAsync(writeApi, catalogUid))
				indexOutcome = await UpdateTemplatesIndexAsync(av, catalogUid,
					index => index.ApplyUpsert(row));
			else
				indexOutcome = TemplateWriteOutcome.NotAllowed;

			if (indexOutcome != TemplateWriteOutcome.Done)
			{
				// The index write may have landed even though its outcome was not Done, so re-read
				// the index; deleting files an entry already lists would leave it pointing at
				// missing files.
				if (await IndexShowsAsync(av, catalogUid, index => index.HasEntry(id)))
					indexOutcome = TemplateWriteOutcome.Done;
				else
				{
					// Keep the catalog free of orphans before surfacing the failure.
					await DeleteTemplateFilesAsync(av, catalogUid, written);
					return (indexOutcome, null);
				}
			}

			DLogger.Log(this, $"[Templates] added '{metadata.Name}' ({category}) from {projectUid}/{rootEnvelopePath}: {row.Files.Count} files → {catalogUid}/{folder}");
			// The cover is returned inline as a data URI, so the caller can show it without
			// fetching the saved asset.
			return (TemplateWriteOutcome.Done, ToInfo(row,
				coverBytes is { Length: > 0 } ? $"data:{ImageMime(coverBytes)};base64,{Convert.ToBase64String(coverBytes)}" : null,
				row.CardCount));
		}
		catch (Exception e)
		{
			DLogger.LogError(this, $"[Templates] add failed for {projectUid}/{rootEnvelopePath}: {e.Message}");
			// Files of an entry the index does not list are orphans; remove them.
			if (!await IndexShowsAsync(av, catalogUid, index => index.HasEntry(id)))
				await DeleteTemplateFilesAsync(av, catalogUid, written);
			return (TemplateWriteOutcome.Failed, null);
		}
	}

	/// <summary>
	/// Return the user's 'User Images' collection id, or null if not yet created.
	/// Safe to call at any point in the session; the result is cached in the service
	/// once resolved via an ImageCollectionSearchCriteria query.
	/// </summary>
	public async Task<string?> GetUserImagesCollectionIdAsync()
	{
		// Only a found id is cached; a null result is not, so later calls search again until the
		// collection exists.
		if (!string.IsNullOrEmpty(m_UserImagesCollectionId))
			return m_UserImagesCollectionId;

		try
		{
			ICatalogApi<ImageCollection>? coll = GetImageCollectionsCatalogApi();
			if (coll is null) return null;
			var result = await coll.Search(new ImageCollectionSearchCriteria
			{
				PageSize = FreeformPadSentinelGroup
			}).ConfigureAwait(false);
			var row = result?.Items?.FirstOrDefault(
				c => c.Name.Equals(USER_IMAGES_COLLECTION_NAME, System.StringComparison.OrdinalIgnoreCase));
			if (row is not null)
			{
				m_UserImagesCollectionId = row.Uid;
				return m_UserImagesCollectionId;
			}
			DLogger.LogWarning(this, $"[CatalogService] User Images collection '{USER_IMAGES_COLLECTION_NAME}' not found");
			return null;
		}
		catch (System.Exception ex)
		{
			// Errors are logged and reported as null, the same as a missing collection, so callers
			// cannot tell the two apart.
			DLogger.LogError(this, $"[CatalogService] GetUserImagesCollectionIdAsync error: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Copies the project root cover image (thumbnail.png) from source to target when it
	/// exists. Never throws: the duplicate already carries the generated cover, so a copy
	/// failure must not fail the whole duplication.
	/// </summary>
	private async Task CopyProjectCoverAsync(
		string sourceProjectUid,
		string targetProjectUid,
		DuplicationDiagnostics diagnostics,
		ILibraryDataManager? ldm)
	{
		try
		{
			// No manager means nothing to copy; the duplicate keeps its generated cover.
			if (ldm is null) return;

			var manifest = await ldm.GetAssetsManifestAsync(sourceProjectUid, "gameproject")
				.ConfigureAwait(false);
			// The cover counts as present only when listed among the source project's own assets;
			// a missing manifest means no cover.
			bool hasCover = manifest?.OwnAssets?.Any(a =>
				string.Equals(a.AssetPath, "thumbnail.png", StringComparison.OrdinalIgnoreCase)) ?? false;
			if (!hasCover) return;

			await CopyProjectRootSingletonAsync(
				"thumbnail.png", sourceProjectUid, targetProjectUid,
				diagnostics, ldm).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			DLogger.LogError(this,
				$"[DuplicateProject] Error copying the project cover: {ex.Message} — " +
				$"the duplicate shows the generated cover");
		}
	}
}
