/*
 * Deletes a deck together with the card templates it references, and copies server assets into a
 * project while recording them in a template envelope. The deck delete first passes a reference
 * check. It then collects the deck's template entries as envelope paths and asks a sibling-deck
 * scan which of those are still used elsewhere. It hard-deletes only the planned set, then deletes
 * the deck itself whatever happened to the templates. Both import methods fetch the source bytes,
 * save them under a fixed project folder, confirm the manifest lists the new path, then load,
 * update and re-save the envelope JSON, turning failures into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
  public partial class CatalogService : IDiagnosticProvider
  {
#pragma warning disable CA1861 // Inline constant ToArray
    /// <summary>
    /// Delete a deck AND the templates it still HOLDS a reference to: the refcount
    /// guard consults sibling decks (loaded via the shared
    /// <see cref="LoadSiblingDecksForSharedTemplateRefcountAsync"/> seam), so shared
    /// templates stay while sole-owned ones go too. If the sibling scan fails, the
    /// caller is told via ScanIncomplete.
    /// </summary>
    /// <remarks>
    /// (deck deleted, template count deleted, template count requested but NOT deleted,
    /// scan incomplete). The deletion set is refcount-protected here, then hard-deleted
    /// through <see cref="HardDeleteAssetsAsync"/>.
    /// </remarks>
    public async Task<(bool Success, int DeletedCount, int NotDeleted, bool ScanIncomplete)> HardDeleteDeckWithTemplatesAsync(
        string catalogUid,
        string deckAssetPath,
        bool force = false)
    {
      // Refcount guard: thin wrapper; ALLOWED -> proceed.
      (await GetDeckSetupReferencesAsync(catalogUid, deckAssetPath)).RequireDeletionAllowed(force);

      // These counters feed the returned tuple. NotDeleted counts only templates the plan chose to
      // delete that the delete call left behind, plus one for a failed load. Templates kept for
      // sibling decks are never counted here.
      int templatesDeleted = 0;
      int templatesNotDeleted = 0;
      bool templateScanIncomplete = false;
      var templateIds = new List<string>();

      // 1. Load the deck and collect the template ids it HOLDS (templateId holder scan).
      try
      {
        // A failed deck request leaves templates null, so nothing is cascaded and the method goes
        // straight to deleting the deck.
        var deckResult = await RequestDeckAsync<DeckDefinition>(catalogUid, deckAssetPath);
        List<DeckTemplateEntry>? templates = deckResult.IsSuccess ? deckResult.Value.Definition?.Templates : null;
        // Paths are deduplicated case-insensitively, so entries naming "T1" and "t1" yield one
        // envelope path. Null entries and empty ids are skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (templates != null)
        {
          foreach (DeckTemplateEntry? entry in templates)
          {
            if (entry == null || string.IsNullOrEmpty(entry.TemplateId)) continue;
            string envelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(entry.TemplateId);
            if (seen.Add(envelopePath)) templateIds.Add(envelopePath);
          }
        }
      }
      catch (Exception ex)
      {
        // If an exception stops the loop, templateIds keeps the paths collected so far and step 2
        // still runs on that partial list. The failure adds exactly one to NotDeleted, however
        // many templates the deck held.
        DLogger.LogWarning(this, $"[CatalogService] HardDeleteDeckWithTemplates: template cascade failed for '{deckAssetPath}': {ex.Message}");
        templatesNotDeleted++;
      }

      // 2. Refcount guard: protect any template a SIBLING deck still references.
      // The shared refcount seam loads the other decks, excluding this deck, and reports
      // scan completeness.
      if (templateIds.Count > 0)
      {
        // With no template ids the sibling scan is skipped entirely, and ScanIncomplete stays
        // false.
        try
        {
          (List<ScannedDeck> siblingDecks, bool scanComplete) = await LoadSiblingDecksForSharedTemplateRefcountAsync(catalogUid, deckAssetPath);
          TemplateHardDeletePlan templatePlan = SharedTemplateHardDeleteGuard.PlanTemplatesToHardDelete(
              deckAssetPath,
              templateIds,
              siblingDecks,
              scanComplete);
          // ScanIncomplete is taken from the plan rather than directly from scanComplete, so the
          // guard decides how a partial sibling scan is reported.
          templateScanIncomplete = templatePlan.ScanIncomplete;
          if (templatePlan.ToDelete.Count > 0)
          {
            var (deletedCount, _) = await HardDeleteAssetsAsync(
                catalogUid,
                "gameproject",
                templatePlan.ToDelete,
                force: force);
            templatesDeleted = deletedCount;
            // Example: the plan lists 3 templates and the delete removes 2, giving DeletedCount 2
            // and raising NotDeleted by 1.
            templatesNotDeleted += templatePlan.ToDelete.Count - deletedCount;
          }
        }
        catch (Exception exTpl)
        {
          DLogger.LogWarning(this, $"[CatalogService] HardDeleteDeckWithTemplates: sibling refcount failed for '{deckAssetPath}': {exTpl.Message}");
          // A failure here deletes no templates but flags the scan as incomplete. The deck delete
          // below still runs.
          templateScanIncomplete = true;
        }
      }

      // 3. Hard-delete the deck itself.
      var (deckDeleted, _) = await HardDeleteAssetsAsync(
          catalogUid, "gameproject", new[] { deckAssetPath }, force: force);

      // Success reflects only the deck itself. A true Success can come with templates left behind,
      // so callers need the other three values.
      return (deckDeleted > 0, templatesDeleted, templatesNotDeleted, templateScanIncomplete);
    }
#pragma warning restore CA1861

    // =========== ENVELOPE CONVENIENCE METHODS ===========

    /// <summary>Copies a server asset image into the project's images and upserts the referencing envelope.</summary>
    public async Task<bool> ImportImageToProjectAndUpsertEnvelopeAsync(string templateEnvelopePath, string projectUid, string serverAssetId)
    {
      // An unavailable service or any empty argument returns false before any fetch or save.
      if (!IsAvailable) { return false; }
      if (string.IsNullOrEmpty(projectUid) || string.IsNullOrEmpty(serverAssetId) || string.IsNullOrEmpty(templateEnvelopePath)) { return false; }

      try
      {
        // An empty byte array is treated the same as a missing asset.
        byte[]? sourceBytes = await ResolveServerAssetBytesAsync(serverAssetId).ConfigureAwait(false);
        if (sourceBytes == null || sourceBytes.Length == 0) { return false; }

        // Example: "art/cards/hero.png" gives "hero.png". An id ending in a separator gives an
        // empty name, so the default is used. Distinct assets with the same final name map to the
        // same destPath.
        string fileName = Path.GetFileName(serverAssetId);
        if (string.IsNullOrEmpty(fileName)) { fileName = "image.png"; }
        string cleanFileName = SanitizeFileName(fileName);
        string destPath = "images/" + cleanFileName;
        // This check runs after the server asset has been fetched, so a missing data manager still
        // costs that fetch.
        if (this.m_DataManager == null) { return false; }

        bool ok = await this.m_DataManager.SaveBytesAsync(projectUid, "gameproject", destPath, sourceBytes).ConfigureAwait(false);
        if (!ok) { return false; }

        // The ordinal, case-sensitive match confirms the saved file is registered under exactly
        // destPath before the envelope is touched. If it is not found, the method returns false
        // but the copied file stays saved.
        CatalogManifest? assetsManifest = await this.m_DataManager.GetAssetsManifestAsync(projectUid, "gameproject").ConfigureAwait(false);
        AssetInfo? entry = assetsManifest?.OwnAssets?.FirstOrDefault(a => string.Equals(a.AssetPath, destPath, StringComparison.Ordinal));
        if (entry == null) { return false; }

        byte[]? existing = await this.m_DataManager.RequestBytesAndWaitAsync(projectUid, templateEnvelopePath).ConfigureAwait(false);
        // Missing envelope bytes become an empty string, which JsonConvert turns into null. A
        // missing or empty envelope therefore ends in false instead of creating a new one.
        string json = Encoding.UTF8.GetString(existing ?? Array.Empty<byte>());
        EnvelopeUtility.GenericEnvelope? envelope = JsonConvert.DeserializeObject<EnvelopeUtility.GenericEnvelope>(json);
        if (envelope == null) { return false; }

        // The recorded size is the source byte count. The type is fixed at image/png with
        // extension png, whatever the source file's name.
        EnvelopeUtility.EnsureAsset(envelope, EnvelopeRole.Image, "image/png", "png", sourceBytes.LongLength, destPath);

        string updatedJson = EnvelopeUtility.Serialize(envelope, pretty: true);

        byte[] updatedBytes = Encoding.UTF8.GetBytes(updatedJson);
        // The result is that of the envelope save. Because the image was saved earlier, false here
        // can leave the new file without an envelope reference.
        return await this.m_DataManager.SaveBytesAsync(projectUid, "gameproject", templateEnvelopePath, updatedBytes).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        // Earlier saves are not rolled back when an exception is logged here.
        DLogger.LogError(this, $"[CatalogService] ImportImageToProjectAndUpsertEnvelopeAsync failed: {ex.Message}");
        return false;
      }
    }

    /// <summary>Copies a server asset symbol into the project's symbols and upserts the envelope.</summary>
    public async Task<bool> ImportSymbolToProjectAndUpsertEnvelopeAsync(string templateEnvelopePath, string projectUid, string serverAssetId)
    {
      // This method uses the same guards and sequence as the image import. Only the folder,
      // default name, envelope role and recorded type differ.
      if (!IsAvailable) { return false; }
      if (string.IsNullOrEmpty(projectUid) || string.IsNullOrEmpty(serverAssetId) || string.IsNullOrEmpty(templateEnvelopePath)) { return false; }

      try
      {
        byte[]? sourceBytes = await ResolveServerAssetBytesAsync(serverAssetId).ConfigureAwait(false);
        if (sourceBytes == null || sourceBytes.Length == 0) { return false; }

        string fileName = Path.GetFileName(serverAssetId);
        // The default name is used when the id yields an empty file name, and the result lands
        // under symbols/.
        if (string.IsNullOrEmpty(fileName)) { fileName = "symbol.svg"; }
        string cleanFileName = SanitizeFileName(fileName);
        string destPath = "symbols/" + cleanFileName;
        if (this.m_DataManager == null) { return false; }

        bool ok = await this.m_DataManager.SaveBytesAsync(projectUid, "gameproject", destPath, sourceBytes).ConfigureAwait(false);
        if (!ok) { return false; }

        CatalogManifest? assetsManifest = await this.m_DataManager.GetAssetsManifestAsync(projectUid, "gameproject").ConfigureAwait(false);
        AssetInfo? entry = assetsManifest?.OwnAssets?.FirstOrDefault(a => string.Equals(a.AssetPath, destPath, StringComparison.Ordinal));
        if (entry == null) { return false; }

        byte[]? existing = await this.m_DataManager.RequestBytesAndWaitAsync(projectUid, templateEnvelopePath).ConfigureAwait(false);
        string json = Encoding.UTF8.GetString(existing ?? Array.Empty<byte>());
        EnvelopeUtility.GenericEnvelope? envelope = JsonConvert.DeserializeObject<EnvelopeUtility.GenericEnvelope>(json);
        if (envelope == null) { return false; }

        // Records the Symbol role, image/svg+xml and the svg extension, with the source byte
        // length as size.
        EnvelopeUtility.EnsureAsset(envelope, EnvelopeRole.Symbol, "image/svg+xml", "svg", sourceBytes.LongLength, destPath);

        string updatedJson = EnvelopeUtility.Serialize(envelope, pretty: true);

        byte[] updatedBytes = Encoding.UTF8.GetBytes(updatedJson);
        return await this.m_DataManager.SaveBytesAsync(projectUid, "gameproject", templateEnvelopePath, updatedBytes).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        // As with images, a failure returns false while any file already written stays in the
        // project.
        DLogger.LogError(this, $"[CatalogService] ImportSymbolToProjectAndUpsertEnvelopeAsync failed: {ex.Message}");
        return false;
      }
    }
  }
}
