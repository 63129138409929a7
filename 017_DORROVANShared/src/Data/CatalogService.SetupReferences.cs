using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Read-only discovery of Setup-recipe Place Deck steps referencing a set of
/// effect groups across a catalog's Playfields (Deck Restructuring §8.2).
/// </summary>
public partial class CatalogService
{
    /// <summary>
    /// Finds every Setup PlaceComponentStep whose ComponentKind is Deck (or
    /// absent) and whose DeckId refers to one of the given effect groups,
    /// across all Playfields in the catalog. Bare and catalog-qualified
    /// (catalog:Group) DeckIds are both matched by their group part against
    /// the supplied group ids. Playfields that cannot be read are reported
    /// as unreadable.
    /// </summary>
    public async Task<SetupReferenceCheck> FindSetupReferencesAsync(
        string catalogUid,
        IEnumerable<string> groupIds)
    {
        var references = new List<SetupDeckReference>();
        var unreadable = new List<string>();

        // Blank or whitespace ids are dropped and matching ignores case, so "Red" and "red" count
        // as one group.
        var ids = new HashSet<string>(
            groupIds.Where(id => !string.IsNullOrWhiteSpace(id)),
            StringComparer.OrdinalIgnoreCase);
        // With no usable group ids nothing can match, so no manifest or playfield is read and both
        // lists come back empty.
        if (ids.Count == 0)
        {
            return new SetupReferenceCheck(references, unreadable);
        }

        ILibraryDataManager ldm = GetLibraryDataManager();
        if (ldm == null)
        {
            // Without a data manager the manifest cannot be read, so the whole check is reported
            // as one unreadable "_folders.json" rather than as an empty, clean result.
            return new SetupReferenceCheck(references, new[] { "_folders.json" });
        }

        LibraryFolderManifest manifest;
        try
        {
            manifest = await GetFolderManifestAsync(catalogUid, "projects");
        }
        catch (Exception)
        {
            manifest = null;
        }

        // A failed or empty manifest read is reported the same way, so callers never mistake
        // "could not look" for "no references".
        if (manifest?.folderAssets == null)
        {
            return new SetupReferenceCheck(references, new[] { "_folders.json" });
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LibraryFolderAsset entry in manifest.folderAssets)
        {
            // Entries in the "__deleted__" folder or without an asset path are skipped; they are
            // not reported as unreadable.
            if (entry == null || entry.folderUid == "__deleted__" || string.IsNullOrEmpty(entry.assetPath))
                continue;

            string path = entry.assetPath;
            if (EnvelopePaths.GetEnvelopeType(path) != EnvelopeType.Playfield)
                continue;
            // The manifest can list one playfield more than once; only the first entry is scanned,
            // so a step is never reported twice.
            if (!seen.Add(path))
                continue;

            try
            {
                var envelope = await RequestEnvelopeAsync(catalogUid, path, RequestPriority.Medium);
                if (!envelope.IsSuccess || envelope.Value == null
                    || !EnvelopeUtility.TryGetDefinition(envelope.Value, out var defAsset)
                    || string.IsNullOrEmpty(defAsset?.storagePath))
                    throw new InvalidOperationException("Playfield definition unavailable.");

                // The recipe JSON lives in the setup-timeline sidecar; without one
                // the recipe is kept inline in the definition.
                string sidecarPath = EnvelopePaths.ComposeSetupTimelineSidecarPath(
                    EnvelopePaths.ExtractEnvelopeId(path));
                byte[] bytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sidecarPath, RequestPriority.Medium);

                string recipe;
                if (bytes != null && bytes.Length > 0)
                {
                    recipe = Encoding.UTF8.GetString(bytes);
                }
                else
                {
                    // No sidecar bytes: only a sidecar known to be absent falls back
                    // to the recipe stored in the definition.
                    if (await ldm.AssetExistsAsync(catalogUid, sidecarPath) != false)
                        throw new InvalidOperationException("Sidecar unavailable.");

                    byte[] defBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, defAsset.storagePath, RequestPriority.Medium);
                    if (defBytes == null || defBytes.Length <= 0)
                        throw new InvalidOperationException("Definition unavailable.");

                    using JsonDocument defDoc = JsonDocument.Parse(defBytes);
                    // A definition with no inline recipe, or an empty one, has no setup steps;
                    // continue skips it without reporting it as unreadable.
                    if (!defDoc.RootElement.TryGetProperty("SetupTimelineJson", out JsonElement recipeEl))
                        continue;
                    recipe = recipeEl.GetString();
                    if (string.IsNullOrEmpty(recipe)) continue;
                }

                string displayName = GetDisplayNameFromManifest(manifest, path) ?? envelope.Value.name;
                references.AddRange(ScanSetupDeckReferences(recipe, ids, path, displayName));
            }
            catch (Exception)
            {
                // Any failure, including malformed recipe JSON thrown by the scan, marks only this
                // playfield unreadable and the loop goes on with the rest.
                unreadable.Add(path);
            }
        }

        return new SetupReferenceCheck(references, unreadable);
    }

    /// <summary>
    /// Walks a Setup recipe JSON table and collects every
    /// Place-Deck-shaped step whose DeckId resolves to a group in
    /// groupIds. Pure (no I/O) so it is directly unit-testable.
    /// </summary>
    internal static IReadOnlyList<SetupDeckReference> ScanSetupDeckReferences(
        string recipe,
        IReadOnlySet<string> groupIds,
        string playfieldPath,
        string playfieldName)
    {
        using JsonDocument doc = JsonDocument.Parse(recipe);
        // GetProperty throws when "Steps" is missing; the caller turns that into an unreadable
        // playfield.
        JsonElement steps = doc.RootElement.GetProperty("Steps");
        if (steps.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Setup Steps must be an array.");
        }

        var results = new List<SetupDeckReference>();
        int index = 0;
        foreach (JsonElement step in steps.EnumerateArray())
        {
            // Index is 1-based and counts every step, not just matching ones, so it points at the
            // step's position in the full recipe.
            index++;
            string typeName = step.GetProperty("$type").GetString()
                ?? throw new JsonException("Missing step type.");
            // Reduces an assembly-qualified type name to its bare class name, e.g.
            // "A.B.PlaceComponentStep, Asm" becomes "PlaceComponentStep".
            string shortName = typeName.Split(',')[0].Split('.').Last();
            if (shortName != "PlaceComponentStep") continue;

            // Missing ComponentKind on a deck-shaped step is treated as Deck.
            if (step.TryGetProperty("ComponentKind", out JsonElement kindEl)
                && kindEl.GetString() is { } kind
                && kind != "Deck")
            {
                continue;
            }

            string deckId = step.TryGetProperty("DeckId", out JsonElement deckIdEl)
                ? deckIdEl.GetString() ?? ""
                : "";
            int sep = deckId.IndexOf(':');
            // Only the first colon splits, so "cat:Red" gives "Red" and "cat:a:b" gives "a:b"; a
            // missing DeckId becomes "" and cannot match, because blank ids were dropped by the
            // caller.
            string groupId = sep < 0 ? deckId : deckId.Substring(sep + 1);
            if (!groupIds.Contains(groupId))
                continue;

            // Disabled steps are still reported, flagged, since they reference the group all the
            // same; a non-boolean Disabled value throws.
            bool disabled = step.TryGetProperty("Disabled", out JsonElement disabledEl)
                && disabledEl.GetBoolean();
            results.Add(new SetupDeckReference(playfieldPath, playfieldName, index, deckId, disabled));
        }

        return results;
    }
}
