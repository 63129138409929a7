using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using DORROVAN.Shared;
using DORROVAN.Shared.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data;

public partial class CatalogService
{
    /// <summary>
    /// Result of a single <see cref="PinPlayfieldPluginsAsync"/> call.
    /// Distinguishes "user typed names that resolved" from "user typed
    /// names that don't match any PluginInfo entry" without forcing the
    /// caller to diff the envelope themselves.
    /// </summary>
    public sealed class PinPluginsOutcome
    {
        public List<string> Pinned { get; } = new();
        public List<string> Missing { get; } = new();
        public string Summary =>
            $"pinned={Pinned.Count} missing={Missing.Count}"
            + (Pinned.Count > 0 ? $" pinned=[{string.Join(",", Pinned)}]" : string.Empty)
            + (Missing.Count > 0 ? $" missing=[{string.Join(",", Missing)}]" : string.Empty);
    }

    /// <summary>
    /// Sets <see cref="PluginInfoEntry.Pinned"/> = <c>true</c> for the named
    /// plugins on the playfield envelope and persists the envelope.
    /// Returns a <see cref="PinPluginsOutcome"/> for the call.
    /// </summary>
    /// <param name="catalogUid">Catalog uid the playfield lives in.</param>
    /// <param name="playfieldEnvelopePath">Path of the playfield envelope
    /// inside the catalog.</param>
    /// <param name="pluginNames">Plugin names to pin (matched by PluginKey,
    /// then by PluginInfoEntry.Name case-insensitively). Unmatched names land on
    /// <see cref="PinPluginsOutcome.Missing"/>.</param>
    public async Task<Result<PinPluginsOutcome>> PinPlayfieldPluginsAsync(
        string catalogUid,
        string playfieldEnvelopePath,
        IEnumerable<string> pluginNames)
    {
        // Both uids are checked before any catalog request, so a blank argument fails fast with no
        // network call and nothing is saved.
        if (string.IsNullOrEmpty(catalogUid))
            return Result<PinPluginsOutcome>.Failure(
                "PinPlayfieldPluginsAsync: catalogUid is empty");
        if (string.IsNullOrEmpty(playfieldEnvelopePath))
            return Result<PinPluginsOutcome>.Failure(
                "PinPlayfieldPluginsAsync: playfieldEnvelopePath is empty");

        try
        {
            var loadResult = await RequestPlayfieldV2Async(
                catalogUid, playfieldEnvelopePath, RequestPriority.Medium);
            if (!loadResult.IsSuccess)
                return Result<PinPluginsOutcome>.Failure(
                    $"PinPlayfieldPluginsAsync: failed to load playfield " +
                    $"'{playfieldEnvelopePath}': {loadResult.Error}");

            var bundle = loadResult.Value!;
            var pfDef = bundle.Definition;
            // The save below writes to DefinitionPath, so a bundle without it has no target to
            // persist to and is rejected here.
            if (pfDef == null || string.IsNullOrEmpty(bundle.DefinitionPath))
                return Result<PinPluginsOutcome>.Failure(
                    $"PinPlayfieldPluginsAsync: playfield " +
                    $"'{playfieldEnvelopePath}' has no definition");

            var pluginInfos = pfDef.PluginInfo;
            var outcome = new PinPluginsOutcome();
            foreach (var name in pluginNames)
            {
                // Blank names are skipped silently and appear in neither Pinned nor Missing, so
                // the two counts can sum to less than the input.
                if (string.IsNullOrWhiteSpace(name)) continue;

                // Lookup by BGUI.PluginKey slug first; fall back to a
                // case-insensitive scan over Name.
                var key = lanrovel.shared.BGUI.PluginKey.ToKey(name);
                // A slug hit wins even if another entry's Name matches the raw text exactly; the
                // Name scan only runs when the slug is absent. A null PluginInfo sends every name
                // to Missing.
                PluginInfoEntry? info =
                    pluginInfos != null
                    && pluginInfos.TryGetValue(key, out var byKey)
                        ? byKey
                        : pluginInfos?.Values.FirstOrDefault(
                            v => string.Equals(
                                v.Name, name, StringComparison.OrdinalIgnoreCase));

                if (info == null)
                {
                    outcome.Missing.Add(name);
                    continue;
                }
                // Pinning is idempotent: a name already pinned, or repeated in the input, is
                // pinned again and listed again in Pinned.
                info.Pinned = true;
                outcome.Pinned.Add(name);
            }

            // When nothing resolved, the save is skipped and the call still succeeds, so an
            // all-Missing outcome writes nothing.
            if (outcome.Pinned.Count > 0)
            {
                // Push the mutated in-memory definition via SaveDefinitionAsync.
                var saved = await SaveDefinitionAsync<PlayfieldDefinition>(
                    catalogUid, bundle.DefinitionPath, pfDef, true);
                // Entries were already flipped in memory before this check, so a failed save
                // leaves the loaded definition modified but not persisted.
                if (!saved)
                    return Result<PinPluginsOutcome>.Failure(
                        $"PinPlayfieldPluginsAsync: SaveDefinitionAsync " +
                        $"failed for '{bundle.DefinitionPath}'");
            }

            DLogger.Log(this, $"[CatalogService] PinPlayfieldPluginsAsync: {outcome.Summary}");
            return Result<PinPluginsOutcome>.Success(outcome);
        }
        catch (Exception ex)
        {
            // Exceptions become a failed Result, so callers only ever see the Result, never a
            // thrown error.
            DLogger.LogError(this, $"[CatalogService] PinPlayfieldPluginsAsync error: {ex.Message}");
            return Result<PinPluginsOutcome>.Failure(
                $"PinPlayfieldPluginsAsync exception: {ex.Message}");
        }
    }
}
