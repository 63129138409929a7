using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lanrovel.shared.CatalogsMgr.Models;
using DORROVAN.Shared;
using DORROVAN.Shared.Logging;

using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Reset a project's rule and feature payloads to factory defaults.
        ///
        /// FILE-BLOB SLOTS: re-saved as empty (empty text or an empty JSON object).
        ///
        /// KEYED STORES: keyword manifest, colour manager (default folders) and SFX
        /// owner-defaults are re-saved with their defaults.
        ///
        /// PLAY2D WIDGETS: the widget assets and the reserved rule files are deleted from
        /// the project's own asset catalogue.
        /// </summary>
        /// <param name="projectUid">Project whose payloads are reset.</param>
        /// <param name="cleared">Receives the ids of the properties that were emptied.</param>
        /// <returns>Null on success; otherwise the failure reason.</returns>
        private async Task<string> ResetProjectPayloadsAsync(string projectUid, List<string> cleared)
        {
            // ── Keyword manifest: replaced by the content of a fresh default manifest. ──
            Result<KeywordManifest> kwResult = await RequestKeywordManifestAsync(projectUid);
            // Stop before any store is touched, so a manifest that cannot be read leaves every
            // payload as it was.
            if (!kwResult.IsSuccess || kwResult.Value == null)
            {
                return "the keyword manifest could not be loaded: " + kwResult.Error;
            }
            KeywordManifest keywordManifest = kwResult.Value;
            // The loaded instance is kept and only its content is swapped for a fresh default,
            // rather than saving a new object in its place.
            keywordManifest.ReplaceContentFrom(new KeywordManifest());
            // ExtraData is cleared by hand because ReplaceContentFrom is not relied on to reset
            // it.
            keywordManifest.ExtraData = null;
            Result<bool> kwSave = await SaveKeywordManifestAsync(projectUid, keywordManifest);
            if (!kwSave.IsSuccess)
            {
                return "the keyword manifest could not be saved: " + kwSave.Error;
            }
            cleared.Add(KeywordManifestFileName);

            // ── Colour manager: back to the default folder structure. ──
            ColorManagerData colorData = new ColorManagerData(projectUid);
            ApplyColorManagerDefaults(colorData);
            // Preserve any fields managed by other migrations/version bumps.
            ColorManagerData cached = TryGetCachedColorManagerData(projectUid);
            // When a cached copy exists it is saved instead of the fresh object, so only version,
            // folders, unsorted colours and creation time are reset and its other fields are kept.
            if (cached != null)
            {
                cached.Version = colorData.Version;
                cached.Folders = colorData.Folders;
                cached.UnsortedColors = colorData.UnsortedColors;
                cached.CreatedAt = colorData.CreatedAt;
                colorData = cached;
            }
            Result<bool> colorSave = await SaveColorManagerDataAsync(projectUid, colorData);
            if (!colorSave.IsSuccess)
            {
                return "the colour manager could not be saved: " + colorSave.Error;
            }
            cleared.Add(ColorManagerFileName);

            // ── File-blob payloads: emptied in place. ──
            (string, Func<Task<Result<int>>>)[] blobResets = new (string, Func<Task<Result<int>>>)[]
            {
                ("game_rules", () => SaveGameRulesAsync(projectUid, string.Empty, 0)),
                ("rule_book", () => SaveRuleBookAsync(projectUid, string.Empty, 0)),
                ("project_resources", () => SaveProjectResourcesAsync(projectUid, "{}", 0)),
                ("scripts", () => SaveAiScriptsAsync(projectUid, "{}", 0)),
                ("plugins", () => SaveProjectPluginsAsync(projectUid, "{}", 0)),
                ("dorrovan_implementation", () => SaveDorrovanImplementationAsync(projectUid, string.Empty, 0)),
                ("html_players", () => SaveHtmlPlayersAsync(projectUid, "{}", 0)),
            };
            // Blobs are reset in array order and the loop stops at the first failure, so cleared
            // lists exactly the slots emptied before the error; later slots keep their old
            // content.
            foreach ((string name, Func<Task<Result<int>>> reset) in blobResets)
            {
                Result<int> resetResult = await reset();
                if (!resetResult.IsSuccess)
                {
                    return "resetting " + name + " failed: " + resetResult.Error;
                }
                cleared.Add(name);
            }

            // ── SFX owner-defaults: factory defaults. ──
            Result<bool> sfxSave = await SaveSfxProjectDefaultsAsync(projectUid, new Data.SFX.SfxProjectDefaults());
            if (!sfxSave.IsSuccess)
            {
                return "resetting the SFX defaults failed: " + sfxSave.Error;
            }
            cleared.Add(SfxDefaultsFileName);

            // ── Play2D widget catalogue: delete every play2d widget asset and the two
            //    reserved rule files from the PROJECT's own catalogue. ──
            ILibraryDataManager ldm = GetLibraryDataManager();
            lanrovel.shared.CatalogsMgr.Models.CatalogManifest? assetManifest =
                ldm == null ? null : await ldm.GetAssetsManifestAsync(projectUid, "gameproject");
            // A missing data manager or asset list fails the whole reset, even though every
            // earlier store has already been reset and saved.
            if (ldm == null || assetManifest?.OwnAssets == null)
            {
                return "the project's asset list could not be loaded";
            }

            // Paths are collected into a list before any delete, so the deletes never run while
            // the manifest's own asset list is being enumerated.
            List<string> play2dPaths = assetManifest.OwnAssets
                .Select(a => a.AssetPath)
                .Where(path => EnvelopePaths.IsPlay2dWidgetPath(path)
                    || path == GameRulesAssetPath
                    || path == DorrovanImplementationAssetPath)
                .ToList();

            // An empty match list still reaches the two cleared entries below, because nothing to
            // delete counts as success.
            foreach (string path in play2dPaths)
            {
                // A failed delete only counts as a failure when the asset is not known to be gone.
                if (!await ldm.DeleteAssetAsync(projectUid, "gameproject", path)
                    && await ldm.AssetExistsAsync(projectUid, path) != false)
                {
                    return "deleting '" + path + "' failed";
                }
            }
            // These two ids are added only after every delete has succeeded or the asset is
            // confirmed gone.
            cleared.Add("play2d_widgets");
            cleared.Add("legacy_rule_files");
            return null;
        }
    }
}
