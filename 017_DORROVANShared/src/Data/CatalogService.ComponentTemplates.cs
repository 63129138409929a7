using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        // ------------------------------------------------------------------
        // Shared _templates.json index — read / write / locked update
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads and deserializes the shared templates index. Returns an empty
        /// index if the file does not exist yet (fresh catalog).
        /// </summary>
        private static async Task<TemplatesIndex> ReadTemplatesIndexAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assets, string catalogUid)
        {
            var info = await assets.GetLatestAssetInfoAsync(catalogUid, ComponentTemplatesIndexPath).ConfigureAwait(false);
            // An absent index reads as empty, as do fetch failures, empty content and JSON that
            // fails to parse, so a corrupt index is overwritten by the next write.
            if (info == null) return new TemplatesIndex();
            byte[]? bytes = null;
            try { bytes = await assets.GetAsBytesAsync(catalogUid, info).ConfigureAwait(false); }
            catch { return new TemplatesIndex(); }
            if (bytes == null || bytes.Length == 0) return new TemplatesIndex();
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<TemplatesIndex>(System.Text.Encoding.UTF8.GetString(bytes)) ?? new TemplatesIndex(); }
            catch { return new TemplatesIndex(); }
        }

        private static async Task WriteTemplatesIndexAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assets, string catalogUid, TemplatesIndex index)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(index, Newtonsoft.Json.Formatting.Indented);
            await assets.SaveBinaryAssetAsync(catalogUid, ComponentTemplatesIndexPath, System.Text.Encoding.UTF8.GetBytes(json)).ConfigureAwait(false);
        }

        /// <summary>
        /// Locked read-mutate-write on the templates index. Acquires the
        /// catalog's single publish lock (the one folders, widgets, scripts,
        /// and library all share), re-reads the index, applies
        /// <paramref name="change"/>, writes only if something changed, then
        /// read-back-verifies, retrying the whole cycle on conflict.
        /// </summary>
        private async Task<TemplateWriteOutcome> UpdateTemplatesIndexAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assets, string uid, Func<TemplatesIndex, IndexChange> change)
        {
            const int attempts = 3;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // Lock contention returns Busy at once; it does not use up a retry.
                if (!await TryAcquirePublishLockAsync(assets, uid))
                    return TemplateWriteOutcome.Busy;
                // The exception is held until after the lock is released, then rethrown with its
                // original stack trace.
                object? caught = null;
                var outcome = TemplateWriteOutcome.Failed;
                bool verified = false;
                try
                {
                    var index = await ReadTemplatesIndexAsync(assets, uid);
                    // The change callback may run up to three times, each time on a freshly read
                    // index, so it must decide from that index alone.
                    var change2 = change(index);
                    // AlreadyDone and Refused skip the write entirely, so no revision changes.
                    if (change2 == IndexChange.AlreadyDone) { outcome = TemplateWriteOutcome.Done; verified = true; }
                    else if (change2 == IndexChange.Refused) { outcome = TemplateWriteOutcome.Failed; verified = true; }
                    else
                    {
                        // A new revision on every write lets the read-back tell our write from
                        // anyone else's.
                        index.Revision = Guid.NewGuid().ToString("N");
                        await WriteTemplatesIndexAsync(assets, uid, index);
                        // Read-back hardening: confirm OUR revision survived
                        var check = await ReadTemplatesIndexAsync(assets, uid);
                        if (check.Revision == index.Revision) { outcome = TemplateWriteOutcome.Done; verified = true; }
                    }
                }
                catch (Exception ex) { caught = ex; }
                finally { await ReleasePublishLockAsync(assets, uid); }
                if (caught is Exception thrown) ExceptionDispatchInfo.Capture(thrown).Throw();
                // Only a read-back whose revision differs from ours (a concurrent writer overwrote
                // it) reaches the retry; after three such attempts the result is Busy.
                if (verified) return outcome;
                DLogger.LogWarning(this, $"[Templates] another dev wrote the index at the same time — applying again ({attempt}/{attempts})");
            }
            return TemplateWriteOutcome.Busy;
        }
    }
}
