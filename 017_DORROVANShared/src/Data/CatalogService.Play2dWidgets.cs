/*
 * Play2d widgets are stored as separate gameproject assets, each holding one JSON-serialised
 * Play2dWidgetRecord at the path that EnvelopePaths.ComposePlay2dWidgetPath builds from its uid.
 * Save, list, get and delete each fetch the library data manager first. Without one they fail, or
 * return null in the case of get. Every read goes through ReadPlay2dWidgetRecordAsync, which turns
 * empty, unparsable or incomplete content into null. Updating and deleting therefore act only on a
 * uid that currently holds a valid record. Listing filters the project manifest by widget path and
 * reads the records one by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// This prefix starts every error and warning message logged below.
        /// </summary>
        const string LogPrefix = "[CatalogService] ";

        /// <summary>
        /// Saves (creates or updates) a named Play2d widget into the project — one gameproject
        /// asset per widget. Pass the widget's <paramref name="widgetUid"/> to update it in place;
        /// pass null/empty to save as new. Returns the saved record — its Uid is the widget's uid.
        /// Goes through the shared autosave path.
        /// </summary>
        public async Task<Result<Play2dWidgetRecord>> SavePlay2dWidgetAsync(
            string projectUid, string widgetUid, string name, string specJson, string? editRecipeJson)
        {
            if (string.IsNullOrEmpty(projectUid))
                return Result<Play2dWidgetRecord>.Failure("SavePlay2dWidgetAsync: projectUid is empty");
            // EditRecipeJson is optional and may be saved as null; name and spec are required.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(specJson))
                return Result<Play2dWidgetRecord>.Failure("SavePlay2dWidgetAsync: name and specJson are required");

            ILibraryDataManager? ldm = GetLibraryDataManager();
            if (ldm == null)
                return Result<Play2dWidgetRecord>.Failure("SavePlay2dWidgetAsync: no LibraryDataManager");

            try
            {
                string uid;
                // A non-empty uid means update. GetPlay2dWidgetAsync returns null both for a
                // missing record and for an unreadable one, so a damaged widget cannot be
                // overwritten through this branch.
                if (!string.IsNullOrEmpty(widgetUid))
                {
                    // Update-in-place: the widget must exist under the caller's uid.
                    var existing = await GetPlay2dWidgetAsync(projectUid, widgetUid);
                    if (existing == null)
                        return Result<Play2dWidgetRecord>.Failure($"widget '{widgetUid}' not found");
                    uid = widgetUid;
                }
                else
                {
                    // The "N" format gives 32 hex digits with no hyphens, which is what
                    // ComposePlay2dWidgetPath receives for new widgets.
                    uid = Guid.NewGuid().ToString("N");
                }

                // The uid is stored inside the JSON as well as in the path. Later reads need Uid
                // and SpecJson to be non-empty, and the checks above guarantee both.
                var record = new Play2dWidgetRecord
                {
                    Uid = uid,
                    Name = name,
                    SpecJson = specJson,
                    EditRecipeJson = editRecipeJson
                };
                // The path depends only on the uid, so an update overwrites the same asset and a
                // new uid creates a separate one.
                string path = EnvelopePaths.ComposePlay2dWidgetPath(uid);
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record));

                // The asset kind "gameproject" matches the manifest read by the listing and the
                // kind used for deletion.
                bool saved = await ldm.AutoSaveBytesAsync(projectUid, "gameproject", path, bytes);
                if (!saved)
                    return Result<Play2dWidgetRecord>.Failure($"SavePlay2dWidgetAsync: save failed for '{path}'");

                // The returned record is the in-memory object that was serialised, not a fresh
                // read from storage.
                return Result<Play2dWidgetRecord>.Success(record);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, LogPrefix + "SavePlay2dWidgetAsync error: " + ex.Message);
                return Result<Play2dWidgetRecord>.Failure("SavePlay2dWidgetAsync exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists every Play2d widget saved for a project by walking the widget paths on the
        /// project's manifest. Unreadable or non-conforming records are skipped with a warning —
        /// a partially damaged widget must not hide the whole list.
        /// </summary>
        public async Task<Result<List<Play2dWidgetRecord>>> ListPlay2dWidgetsAsync(string projectUid)
        {
            if (string.IsNullOrEmpty(projectUid))
                return Result<List<Play2dWidgetRecord>>.Failure("ListPlay2dWidgetsAsync: projectUid is empty");

            ILibraryDataManager? ldm = GetLibraryDataManager();
            if (ldm == null)
                return Result<List<Play2dWidgetRecord>>.Failure("ListPlay2dWidgetsAsync: no LibraryDataManager");

            try
            {
                var records = new List<Play2dWidgetRecord>();
                CatalogManifest? manifest = await ldm.GetAssetsManifestAsync(projectUid, "gameproject");
                // A missing manifest or asset list means no widgets and returns an empty success,
                // not a failure.
                if (manifest?.OwnAssets == null)
                    return Result<List<Play2dWidgetRecord>>.Success(records);

                // The widget paths are copied into a list before the awaits below, so the loop
                // never enumerates the manifest across awaits.
                var paths = manifest.OwnAssets
                    .Where(a => EnvelopePaths.IsPlay2dWidgetPath(a.AssetPath))
                    .Select(a => a.AssetPath)
                    .ToList();

                // Reads run one after another in manifest order. A record that reads as null is
                // left out instead of failing the whole list.
                foreach (string path in paths)
                {
                    var record = await ReadPlay2dWidgetRecordAsync(ldm, projectUid, path);
                    if (record != null)
                        records.Add(record);
                }
                return Result<List<Play2dWidgetRecord>>.Success(records);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, LogPrefix + "ListPlay2dWidgetsAsync error: " + ex.Message);
                return Result<List<Play2dWidgetRecord>>.Failure("ListPlay2dWidgetsAsync exception: " + ex.Message);
            }
        }

        /// <summary>Fetches one Play2d widget by uid; null when absent or unreadable.</summary>
        public async Task<Play2dWidgetRecord?> GetPlay2dWidgetAsync(string projectUid, string widgetUid)
        {
            if (string.IsNullOrEmpty(projectUid) || string.IsNullOrEmpty(widgetUid))
                return null;

            ILibraryDataManager? ldm = GetLibraryDataManager();
            if (ldm == null)
                return null;

            // The path is composed the same way as on save, so a uid returned by
            // SavePlay2dWidgetAsync finds its record here.
            return await ReadPlay2dWidgetRecordAsync(ldm, projectUid, EnvelopePaths.ComposePlay2dWidgetPath(widgetUid));
        }

        /// <summary>Deletes one widget asset by uid. Fails when it doesn't exist.</summary>
        public async Task<Result<bool>> DeletePlay2dWidgetAsync(string projectUid, string widgetUid)
        {
            if (string.IsNullOrEmpty(projectUid) || string.IsNullOrEmpty(widgetUid))
                return Result<bool>.Failure("DeletePlay2dWidgetAsync: projectUid and widgetUid are required");

            ILibraryDataManager? ldm = GetLibraryDataManager();
            if (ldm == null)
                return Result<bool>.Failure("DeletePlay2dWidgetAsync: no LibraryDataManager");

            try
            {
                string path = EnvelopePaths.ComposePlay2dWidgetPath(widgetUid);
                // The asset must read as a valid record before deletion, so an unreadable asset at
                // this path is reported as not found and left in place.
                var existing = await ReadPlay2dWidgetRecordAsync(ldm, projectUid, path);
                if (existing == null)
                    return Result<bool>.Failure($"widget '{widgetUid}' not found in this project");

                bool deleted = await ldm.DeleteAssetAsync(projectUid, "gameproject", path);
                if (!deleted)
                    return Result<bool>.Failure($"DeletePlay2dWidgetAsync: delete failed for '{path}'");

                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, LogPrefix + "DeletePlay2dWidgetAsync error: " + ex.Message);
                return Result<bool>.Failure("DeletePlay2dWidgetAsync exception: " + ex.Message);
            }
        }

        async Task<Play2dWidgetRecord?> ReadPlay2dWidgetRecordAsync(
            ILibraryDataManager ldm, string projectUid, string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            try
            {
                byte[]? bytes = await ldm.RequestBytesAndWaitAsync(projectUid, path, RequestPriority.Medium);
                // Absent or empty bytes return null with no warning, unlike the invalid and
                // unreadable cases below.
                if (bytes == null || bytes.Length == 0)
                    return null;
                var record = JsonConvert.DeserializeObject<Play2dWidgetRecord>(Encoding.UTF8.GetString(bytes));
                // Only Uid and SpecJson are required; Name is not checked, and the stored Uid is
                // not compared with the uid in the path.
                if (record == null || string.IsNullOrEmpty(record.Uid) || string.IsNullOrEmpty(record.SpecJson))
                {
                    DLogger.LogWarning(this,
                        LogPrefix + $"ReadPlay2dWidgetRecordAsync: '{path}' does not hold a valid widget record — skipped");
                    return null;
                }
                return record;
            }
            catch (Exception ex)
            {
                // Request and JSON errors become a warning and null, so callers cannot tell a
                // corrupt widget from a missing one.
                DLogger.LogWarning(this,
                    LogPrefix + $"ReadPlay2dWidgetRecordAsync: '{path}' unreadable ({ex.Message}) — skipped");
                return null;
            }
        }
    }

}
