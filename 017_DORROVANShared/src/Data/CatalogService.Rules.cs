/*
 * Manages a catalog's rules envelope and checks setup timelines against deck assets.
 * EnsureRulesEnvelopeAsync first looks for a Rules envelope in the catalog manifest. If it finds
 * one, it migrates that envelope's legacy .md slots to .html through
 * TryMigrateMdAssetsToHtmlAsync. If not, it builds a new envelope from the legacy singleton
 * assets: slot assets first, then the envelope metadata, then the manifest entry, then deletion of
 * the legacy assets. PrepareSetupTimelineForAIAsync parses timeline JSON, maps deck
 * generation-group ids to the deck assets that own them, fills or rejects each deck placement, and
 * returns the rewritten JSON. The two reference methods collect group and template handles from
 * deck assets and pass them to FindSetupReferencesAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data;

public partial class CatalogService
{
    /// <summary>
    /// Returns the path of the first manifest asset classified as a Rules envelope, in manifest
    /// order. Returns null when the manifest or its asset list is null, or when no asset matches.
    /// Null entries and entries with empty paths are skipped.
    /// </summary>
    private static string? FindRulesEnvelopePathInManifest(LibraryFolderManifest? manifest)
    {
        if (manifest?.folderAssets == null) return null;
        foreach (var asset in manifest.folderAssets)
        {
            if (asset == null || string.IsNullOrEmpty(asset.assetPath)) continue;
            if (EnvelopePaths.GetEnvelopeType(asset.assetPath) == EnvelopeType.Rules)
            {
                return asset.assetPath;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when catalogUid is empty, when no library data manager is available, when any
    /// write or manifest update fails, or when nothing exists and createIfMissing is false.
    /// createIfMissing only matters when the manifest has no Rules envelope.
    /// </summary>
    public async Task<RulesEnvelopePaths?> EnsureRulesEnvelopeAsync(
        string catalogUid,
        bool createIfMissing)
    {
        if (string.IsNullOrEmpty(catalogUid))
        {
            DLogger.LogError(this, "[CatalogService] EnsureRulesEnvelopeAsync: catalogUid is null/empty");
            return null;
        }

        var ldm = GetLibraryDataManager();
        if (ldm == null)
        {
            DLogger.LogError(this, "[CatalogService] EnsureRulesEnvelopeAsync: LibraryDataManager not available");
            return null;
        }

        // 1. Scan manifest for an existing {EnvelopeType.Rules} envelope asset.
        var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, RequestPriority.Medium);
        var existingEnvelopePath = FindRulesEnvelopePathInManifest(manifest);
        if (!string.IsNullOrEmpty(existingEnvelopePath))
        {
            // Every slot path is composed from the id extracted from the envelope path, so an
            // existing envelope keeps its own id.
            var existingEnvelopeId = EnvelopePaths.ExtractEnvelopeId(existingEnvelopePath!);
            var newGameRulesPath = EnvelopePaths.ComposeRulesGameRulesAssetPath(existingEnvelopeId);
            var newDorrovanImplPath = EnvelopePaths.ComposeRulesDorrovanImplementationAssetPath(existingEnvelopeId);
            var newProjectResourcesPath = EnvelopePaths.ComposeRulesProjectResourcesAssetPath(existingEnvelopeId);
            var newHtmlPlayersPath = EnvelopePaths.ComposeRulesHtmlPlayersAssetPath(existingEnvelopeId);
            var newPluginsPath = EnvelopePaths.ComposeRulesPluginsAssetPath(existingEnvelopeId);
            var newRuleBookPath = EnvelopePaths.ComposeRulesRuleBookAssetPath(existingEnvelopeId);

            // 2. MD→HTML migration: check if HTML assets exist; if not, migrate .md assets.
            var migrationOutcome = await TryMigrateMdAssetsToHtmlAsync(ldm, catalogUid, existingEnvelopePath!, existingEnvelopeId, newGameRulesPath, newDorrovanImplPath);
            // Only a Failed outcome switches the game-rules and implementation slots back to the
            // legacy .md paths; the other slots keep their new paths. NotNeeded and Succeeded both
            // return the .html paths.
            if (migrationOutcome == MigrationResult.Failed)
            {
                // Fall back to legacy .md paths if migration failed
                var legacyGameRulesPath = EnvelopePaths.ComposeRulesGameRulesAssetPathLegacyMd(existingEnvelopeId);
                var legacyDorrovanImplPath = EnvelopePaths.ComposeRulesDorrovanImplementationAssetPathLegacyMd(existingEnvelopeId);
                return new RulesEnvelopePaths(existingEnvelopePath!, existingEnvelopeId, legacyGameRulesPath, legacyDorrovanImplPath, newProjectResourcesPath, newHtmlPlayersPath, newPluginsPath, newRuleBookPath);
            }

            return new RulesEnvelopePaths(existingEnvelopePath!, existingEnvelopeId, newGameRulesPath, newDorrovanImplPath, newProjectResourcesPath, newHtmlPlayersPath, newPluginsPath, newRuleBookPath);
        }

        // 3. None found. Snapshot legacy singletons if either exists (lazy migration).
        var legacyGameRules = await TryReadBytesAsync(ldm, catalogUid, GameRulesAssetPath);
        var legacyDorrovanImpl = await TryReadBytesAsync(ldm, catalogUid, DorrovanImplementationAssetPath);

        var hasLegacyContent =
            (legacyGameRules != null && legacyGameRules.Length > 0) ||
            (legacyDorrovanImpl != null && legacyDorrovanImpl.Length > 0);

        // With both singletons null or empty and createIfMissing false, the method returns here
        // before writing anything.
        if (!hasLegacyContent && !createIfMissing)
        {
            return null; // Caller does not want to create an empty envelope.
        }

        // 4. Compose envelope and asset paths.
        var envelopeIdGuid = Guid.NewGuid();
        // The "N" format gives 32 hex digits without hyphens, and all composed paths below use
        // that form.
        var envelopeId = envelopeIdGuid.ToString("N");
        var envelopePath = EnvelopePaths.ComposeRulesEnvelopePath(envelopeId);
        var gameRulesPath = EnvelopePaths.ComposeRulesGameRulesAssetPath(envelopeId);
        var dorrovanImplPath = EnvelopePaths.ComposeRulesDorrovanImplementationAssetPath(envelopeId);
        var projectResourcesPath = EnvelopePaths.ComposeRulesProjectResourcesAssetPath(envelopeId);
        var htmlPlayersPath = EnvelopePaths.ComposeRulesHtmlPlayersAssetPath(envelopeId);
        var pluginsPath = EnvelopePaths.ComposeRulesPluginsAssetPath(envelopeId);
        var ruleBookPath = EnvelopePaths.ComposeRulesRuleBookAssetPath(envelopeId);

        // The game-rules slot is always written, with zero bytes if there was no legacy content.
        // The implementation slot is written only when it has bytes. Project resources are seeded
        // with an empty JSON object, "{}".
        var gameRulesBytes = legacyGameRules ?? Array.Empty<byte>();
        var projectResourcesBytes = Encoding.UTF8.GetBytes("{}");
        var dorrovanImplBytes = legacyDorrovanImpl ?? Array.Empty<byte>();

        // Slot assets are written before the envelope that points at them, and the envelope before
        // its manifest entry. A failure at any step returns null without continuing.
        if (!await ldm.CreateBytes(catalogUid, gameRulesPath, gameRulesBytes))
        {
            DLogger.LogError(this, $"[CatalogService] EnsureRulesEnvelopeAsync: failed to write {gameRulesPath}");
            return null;
        }
        if (dorrovanImplBytes.Length > 0 && !await ldm.CreateBytes(catalogUid, dorrovanImplPath, dorrovanImplBytes))
        {
            DLogger.LogError(this, $"[CatalogService] EnsureRulesEnvelopeAsync: failed to write {dorrovanImplPath}");
            return null;
        }
        if (!await ldm.CreateBytes(catalogUid, projectResourcesPath, projectResourcesBytes))
        {
            DLogger.LogError(this, $"[CatalogService] EnsureRulesEnvelopeAsync: failed to write {projectResourcesPath}");
            return null;
        }

        // 6. Envelope metadata asset (pointer + attribution).
        var createdBy = GetCurrentUserId() ?? string.Empty;
        // The implementation path is null when no implementation bytes were written, so the
        // envelope never names an asset that was not created. HTML players and plugins start with
        // no path and zero size, yet the returned paths still carry their composed locations.
        var env = EnvelopeUtility.CreateRulesEnvelopeV1(
            envelopeId: envelopeId,
            name: "Rules",
            gameRulesPath: gameRulesPath,
            gameRulesByteSize: gameRulesBytes.Length,
            dorrovanImplementationPath: dorrovanImplBytes.Length > 0 ? dorrovanImplPath : null,
            dorrovanImplementationByteSize: dorrovanImplBytes.Length,
            createdBy: createdBy,
            catalogUid: catalogUid,
            projectResourcesPath: projectResourcesPath,
            projectResourcesByteSize: projectResourcesBytes.Length,
            htmlPlayersPath: null,
            htmlPlayersByteSize: 0,
            pluginsPath: null,
            pluginsByteSize: 0);

        var envelopeJson = EnvelopeUtility.Serialize(env, true);
        var envelopeBytes = Encoding.UTF8.GetBytes(envelopeJson);
        if (!await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes))
        {
            DLogger.LogError(this, $"[CatalogService] EnsureRulesEnvelopeAsync: failed to write envelope {envelopePath}");
            return null;
        }

        // 7. Add envelope to the catalog manifest so it is discoverable on
        //    next walk. Direct asset upload bypasses the manifest mutation
        //    that LibraryFolderAssetCollectionView normally performs.
        var added = await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, env.name, EnvelopeType.Rules);
        if (!added)
        {
            DLogger.LogError(this, $"[CatalogService] EnsureRulesEnvelopeAsync: failed to add {envelopePath} to manifest");
            return null;
        }

        // 8. Delete legacy singletons only if we actually migrated content.
        //    If the envelope was created empty (createIfMissing=true, no legacy
        //    content), leave any genuine legacy rules alone — there's nothing
        //    to migrate and we'd be destroying the caller's input.
        if (hasLegacyContent)
        {
            // Each legacy singleton is deleted only if it actually supplied bytes.
            // TryDeleteAssetAsync logs delete failures instead of throwing, so the envelope is
            // still returned if a delete fails.
            if (legacyGameRules != null && legacyGameRules.Length > 0)
            {
                await TryDeleteAssetAsync(ldm, catalogUid, GameRulesAssetPath);
            }
            if (legacyDorrovanImpl != null && legacyDorrovanImpl.Length > 0)
            {
                await TryDeleteAssetAsync(ldm, catalogUid, DorrovanImplementationAssetPath);
            }
            DLogger.Log(this, $"[CatalogService] Lazy-migrated legacy rules singletons → envelope {envelopePath} (catalog {catalogUid})");
        }
        else
        {
            DLogger.Log(this, $"[CatalogService] Created empty rules envelope {envelopePath} (catalog {catalogUid})");
        }

        // 9. Notify subscribers so any cached manifest can pick up the new envelope.
        try
        {
            // By this point the envelope and its manifest entry already exist. A failure to
            // refresh subscribers is therefore only logged as a warning and does not change the
            // result.
            ldm.TriggerFreshRequestsForActiveSubscriptions(RequestType.FolderManifest, catalogUid, "");
        }
        catch (Exception ex)
        {
            DLogger.LogWarning(this, $"[CatalogService] EnsureRulesEnvelopeAsync: refresh manifest subs failed: {ex.Message}");
        }

        return new RulesEnvelopePaths(envelopePath, envelopeId, gameRulesPath, dorrovanImplPath, projectResourcesPath, htmlPlayersPath, pluginsPath, ruleBookPath);
    }

    /// <summary>
    /// Any exception from the request becomes null. Callers treat null and a zero-length array
    /// alike as "no content".
    /// </summary>
    private static async Task<byte[]?> TryReadBytesAsync(ILibraryDataManager ldm, string catalogUid, string assetPath)
    {
        try
        {
            return await ldm.RequestBytesAndWaitAsync(catalogUid, assetPath, RequestPriority.Medium);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the .md assets at the envelope's legacy paths and writes their bytes unchanged to the
    /// new .html paths. It then repoints both envelope slots at those paths and deletes the .md
    /// assets. It returns NotNeeded when neither .md asset has content, which also covers envelopes
    /// that were already migrated, since their .md assets are gone. Both legacy paths are read on
    /// every call.
    /// </summary>
    private async Task<MigrationResult> TryMigrateMdAssetsToHtmlAsync(ILibraryDataManager ldm, string catalogUid, string envelopePath, string envelopeId, string newGameRulesPath, string newDorrovanImplPath)
    {
        var legacyGameRulesPath = EnvelopePaths.ComposeRulesGameRulesAssetPathLegacyMd(envelopeId);
        var legacyDorrovanImplPath = EnvelopePaths.ComposeRulesDorrovanImplementationAssetPathLegacyMd(envelopeId);

        var gameRulesBytes = await TryReadBytesAsync(ldm, catalogUid, legacyGameRulesPath);
        var dorrovanImplBytes = await TryReadBytesAsync(ldm, catalogUid, legacyDorrovanImplPath);

        var hasGameRules = gameRulesBytes != null && gameRulesBytes.Length > 0;
        var hasDorrovanImpl = dorrovanImplBytes != null && dorrovanImplBytes.Length > 0;

        if (!hasGameRules && !hasDorrovanImpl)
        {
            // Neither .md asset exists — migration not needed.
            return MigrationResult.NotNeeded;
        }

        try
        {
            // Write .html assets at the new paths
            if (hasGameRules)
            {
                // If this write fails, nothing has been deleted yet, and the caller falls back to
                // the legacy .md paths.
                if (!await ldm.CreateBytes(catalogUid, newGameRulesPath, gameRulesBytes!))
                {
                    DLogger.LogError(this, $"[CatalogService] MD→HTML migrate: failed to write {newGameRulesPath}");
                    return MigrationResult.Failed;
                }
            }
            if (hasDorrovanImpl)
            {
                if (!await ldm.CreateBytes(catalogUid, newDorrovanImplPath, dorrovanImplBytes!))
                {
                    DLogger.LogError(this, $"[CatalogService] MD→HTML migrate: failed to write {newDorrovanImplPath}");
                    return MigrationResult.Failed;
                }
            }

            // Update envelope slot paths to point to .html assets
            var envelopeBytes = await TryReadBytesAsync(ldm, catalogUid, envelopePath);
            if (envelopeBytes == null || envelopeBytes.Length == 0)
            {
                DLogger.LogError(this, $"[CatalogService] MD→HTML migrate: failed to read envelope {envelopePath}");
                return MigrationResult.Failed;
            }
            var envelopeJson = Encoding.UTF8.GetString(envelopeBytes);
            var envelope = EnvelopeUtility.Deserialize(envelopeJson);
            if (envelope == null)
            {
                DLogger.LogError(this, $"[CatalogService] MD→HTML migrate: failed to parse envelope {envelopePath}");
                return MigrationResult.Failed;
            }
            long gameRulesSize = gameRulesBytes?.Length ?? 0;
            long dorrovanImplSize = dorrovanImplBytes?.Length ?? 0;
            // Both roles are updated even when only one .md asset existed; the missing one gets
            // size 0. For example, 1200 bytes of game rules and no implementation gives sizeOnDisk
            // 1200.
            EnvelopeUtility.EnsureSingletonAsset(envelope, EnvelopeRole.GameRules,
                "text/html", "html", gameRulesSize, newGameRulesPath);
            EnvelopeUtility.EnsureSingletonAsset(envelope, EnvelopeRole.DorrovanImplementation,
                "text/html", "html", dorrovanImplSize, newDorrovanImplPath);
            envelope.modifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            envelope.sizeOnDisk = gameRulesSize + dorrovanImplSize;

            var updatedEnvelopeJson = EnvelopeUtility.Serialize(envelope, true);
            var updatedEnvelopeBytes = Encoding.UTF8.GetBytes(updatedEnvelopeJson);
            // The return value of AutoSaveBytesAsync is not checked here. An exception from it is
            // caught below and reported as Failed.
            await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", envelopePath, updatedEnvelopeBytes);

            // Delete legacy .md assets only after successful migration and envelope update
            if (hasGameRules)
            {
                await TryDeleteAssetAsync(ldm, catalogUid, legacyGameRulesPath);
            }
            if (hasDorrovanImpl)
            {
                await TryDeleteAssetAsync(ldm, catalogUid, legacyDorrovanImplPath);
            }

            DLogger.Log(this, $"[CatalogService] Migrated rules-envelope .md assets → .html (catalog {catalogUid}, envelope {envelopeId})");
            return MigrationResult.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception becomes Failed, which makes EnsureRulesEnvelopeAsync return the legacy
            // .md paths for this call.
            DLogger.LogWarning(this, $"[CatalogService] MD→HTML migrate: {ex.Message}");
            return MigrationResult.Failed;
        }
    }

    /// <summary>
    /// Static helper, so it logs with typeof(CatalogService) instead of an instance. Exceptions are
    /// logged and swallowed.
    /// </summary>
    private static async Task TryDeleteAssetAsync(ILibraryDataManager ldm, string catalogUid, string assetPath)
    {
        try
        {
            await ldm.DeleteAssetAsync(catalogUid, "gameproject", assetPath);
        }
        catch (Exception ex)
        {
            DLogger.LogWarning(typeof(CatalogService), $"[CatalogService] Failed to delete legacy asset {assetPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// The result carries, in order: the timeline JSON (null on any error), an error code (null on
    /// success), the invalid placements, the deck choices, and the unreadable paths.
    /// </summary>
    public async Task<SetupAuthoringCheck> PrepareSetupTimelineForAIAsync(string catalogUid, string timelineJson)
    {
        // StepNumber is 1-based, taken from the step's index in the Steps array plus one.
        var placements = new List<(JsonObject Step, int StepNumber, string DeckId)>(); JsonObject root;
        // A step is a deck placement when the last dot segment of its $type, before the first
        // comma, is PlaceComponentStep. For example, "Game.Steps.PlaceComponentStep, Game" becomes
        // "PlaceComponentStep". ComponentKind defaults to Deck when absent, and a missing DeckId
        // becomes "". GetValue on a non-string node throws, which the filter below catches.
        try
        { root = JsonNode.Parse(timelineJson) as JsonObject ?? throw new JsonException("Expected a timeline object."); var steps = root["Steps"] as JsonArray ?? throw new JsonException("Expected a Steps array."); for (int index = 0; index < steps.Count; index++) { var step = steps[index] as JsonObject ?? throw new JsonException("Expected a step object."); var type = step["$type"]?.GetValue<string>() ?? throw new JsonException("Missing step type."); if (type.Split(',')[0].Split('.').Last() != "PlaceComponentStep" || (step["ComponentKind"]?.GetValue<string>() ?? "Deck") != "Deck") continue; placements.Add((step, index + 1, step["DeckId"]?.GetValue<string>() ?? "")); } }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return new(null, "invalid_setup_timeline", Array.Empty<InvalidSetupDeck>(), Array.Empty<SetupDeckChoice>(), Array.Empty<string>()); }
        // A timeline with no deck placements comes back unchanged, and no manifest or deck is
        // read.
        if (placements.Count == 0) return new(timelineJson, null, Array.Empty<InvalidSetupDeck>(), Array.Empty<SetupDeckChoice>(), Array.Empty<string>());
        var choices = new List<SetupDeckChoice>(); var unreadable = new List<string>(); var owners = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        try
        {
            // Deck assets are looked up in the "projects" folder manifest. A null manifest or
            // asset list is reported as an incomplete check naming _folders.json.
            var manifest = await GetFolderManifestAsync(catalogUid, "projects"); if (manifest?.folderAssets is null) return new(null, "setup_deck_check_incomplete", Array.Empty<InvalidSetupDeck>(), Array.Empty<SetupDeckChoice>(), new[] { "_folders.json" });
            // Entries marked "__deleted__" and entries with empty paths are excluded. DeckComposer
            // envelopes are preferred; DeckRelease envelopes are used only when no composer
            // envelope exists at all.
            var assets = manifest.folderAssets.Where(a => a is not null && a.folderUid != "__deleted__" && !string.IsNullOrEmpty(a.assetPath)).ToList(); var candidates = assets.Where(a => EnvelopePaths.GetEnvelopeType(a.assetPath) == EnvelopeType.DeckComposer).ToList(); if (candidates.Count == 0) candidates = assets.Where(a => EnvelopePaths.GetEnvelopeType(a.assetPath) == EnvelopeType.DeckRelease).ToList();
            // DistinctBy loads each path once even if the manifest lists it more than once. A deck
            // that fails to load is recorded as unreadable, and the loop goes on to the next one.
            foreach (var asset in candidates.DistinctBy(a => a.assetPath)) try
            {
                    // owners maps each group id to the set of deck paths that define it. choices
                    // gets one entry per group per deck, with DeckId formatted
                    // "catalogUid:groupId" and the deck name falling back to the display name and
                    // then the path.
                    var loaded = await RequestDeckAsync<DeckDefinition>(catalogUid, asset.assetPath!); if (!loaded.IsSuccess || loaded.Value.Definition is null) throw new InvalidOperationException("Deck unavailable."); var deck = loaded.Value.Definition; foreach (var group in deck.GenerationGroups ?? new()) if (group is not null && !string.IsNullOrEmpty(group.Id)) { if (!owners.TryGetValue(group.Id, out var paths)) owners[group.Id] = paths = new HashSet<string>(StringComparer.Ordinal); paths.Add(asset.assetPath!); choices.Add(new($"{catalogUid}:{group.Id}", deck.DeckName ?? asset.displayName ?? asset.assetPath!, group.Name ?? "")); }
                }
            catch (Exception) { unreadable.Add(asset.assetPath!); }
        }
        catch (Exception) { unreadable.Add("_folders.json"); }
        // When any deck or the manifest could not be read, no JSON is returned, but the choices
        // gathered so far are.
        if (unreadable.Count > 0) return new(null, "setup_deck_check_incomplete", Array.Empty<InvalidSetupDeck>(), choices, unreadable);
        // onlyDeckId is set only when exactly one deck path owns any group, and then it is that
        // deck's first group. For example, one deck with groups A then B gives "uid:A". When no
        // groups exist at all, the count is 0 and it stays null.
        var onlyDeckId = owners.Values.SelectMany(p => p).Distinct(StringComparer.Ordinal).Count() == 1 ? choices[0].DeckId : null; var invalid = new List<InvalidSetupDeck>();
        // Everything up to the first ':' is dropped, and that prefix is not compared with
        // catalogUid. An empty DeckId is filled in place with onlyDeckId when there is one.
        // Otherwise the bare id must belong to exactly one deck. For example, a group "G" defined
        // in two decks is reported as ambiguous. An empty id with no onlyDeckId fails because ""
        // is never a key in owners.
        foreach (var placement in placements) { var rawDeckId = placement.DeckId; var separator = rawDeckId.IndexOf(':'); var bareId = separator < 0 ? rawDeckId : rawDeckId[(separator + 1)..]; if (rawDeckId.Length == 0 && onlyDeckId is not null) { placement.Step["DeckId"] = onlyDeckId; continue; } if (!owners.TryGetValue(bareId, out var matches) || matches.Count != 1) invalid.Add(new(placement.StepNumber, rawDeckId, rawDeckId.Length == 0 ? "missing_or_ambiguous_deck" : "unknown_or_ambiguous_deck")); }
        // root.ToJsonString includes any DeckIds filled in above. Any invalid placement returns
        // null JSON together with the list of invalid placements.
        return invalid.Count > 0 ? new(null, "setup_deck_validation_failed", invalid, choices, Array.Empty<string>()) : new(root.ToJsonString(), null, Array.Empty<InvalidSetupDeck>(), choices, Array.Empty<string>());
    }

    /// <summary>Finds deck assets whose generation groups name a changed card template.</summary>
    public async Task<SetupReferenceCheck> GetAssetSetupReferencesAsync(string catalogUid, string assetPath, bool treatPositivelyAbsentDecksAsUnreferenced = false)
    {
        // A DeckComposer path is checked directly, with no template filter.
        if (EnvelopePaths.GetEnvelopeType(assetPath) == EnvelopeType.DeckComposer)
            return await GetDeckSetupReferencesAsync(catalogUid, assetPath, treatPositivelyAbsentDecksAsUnreferenced: treatPositivelyAbsentDecksAsUnreferenced);
        // Assets that are neither deck composers nor card templates have no setup references.
        if (EnvelopePaths.GetEnvelopeType(assetPath) != EnvelopeType.CardTemplate) return new(Array.Empty<SetupDeckReference>(), Array.Empty<string>());
        // The template id is the card template's envelope id, which is used to narrow each deck's
        // handles.
        var templateId = EnvelopePaths.ExtractEnvelopeId(assetPath); var references = new List<SetupDeckReference>(); var unreadable = new List<string>();
        try
        {
            var manifest = await GetFolderManifestAsync(catalogUid, "projects"); if (manifest?.folderAssets is null) return new(Array.Empty<SetupDeckReference>(), new[] { "_folders.json" });
            // Only non-deleted DeckComposer assets are scanned here, not DeckRelease ones.
            // Unreadable paths from each deck are collected, and the scan continues past them.
            foreach (var asset in manifest.folderAssets) { if (asset is null || asset.folderUid == "__deleted__" || string.IsNullOrEmpty(asset.assetPath) || EnvelopePaths.GetEnvelopeType(asset.assetPath) != EnvelopeType.DeckComposer) continue; var check = await GetDeckSetupReferencesAsync(catalogUid, asset.assetPath!, templateId, treatPositivelyAbsentDecksAsUnreferenced); references.AddRange(check.References); unreadable.AddRange(check.UnreadablePaths); }
        }
        catch (Exception) { unreadable.Add("_folders.json"); }
        // Duplicates are removed with the default equality of the element types before the arrays
        // are returned.
        return new(references.Distinct().ToArray(), unreadable.Distinct().ToArray());
    }

    /// <summary>
    /// Finds setup-timeline references in any one deck asset. A supplied
    /// <paramref name="templateId"/> narrows the search to that
    /// template; unscoped callers need every stable group/template handle.
    /// </summary>
    public async Task<SetupReferenceCheck> GetDeckSetupReferencesAsync(string catalogUid, string deckAssetPath, string? templateId = null, bool treatPositivelyAbsentDecksAsUnreferenced = false)
    {
        try
        {
            var loaded = await RequestDeckAsync<DeckDefinition>(catalogUid, deckAssetPath);
            if (!loaded.IsSuccess || loaded.Value.Definition is null)
            {
                // The existence check runs only when the flag is set. Because the result is
                // compared with false, only a definite "absent" treats the deck as unreferenced;
                // any other answer reports the path as unreadable.
                var ldm = treatPositivelyAbsentDecksAsUnreferenced ? GetLibraryDataManager() : null;
                if (ldm != null && await ldm.AssetExistsAsync(catalogUid, deckAssetPath) == false)
                    return new(Array.Empty<SetupDeckReference>(), Array.Empty<string>());
                return new(Array.Empty<SetupDeckReference>(), new[] { deckAssetPath });
            }
            var deck = loaded.Value.Definition;
            // Handles are collected case-insensitively, and template matching ignores case as
            // well. With no templateId, every group id and every template id is collected.
            var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in deck.GenerationGroups ?? new())
                if (group is not null && (templateId is null || string.Equals(group.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))) fields.Add(group.Id);
            foreach (var template in deck.Templates ?? new())
                if (template is not null && (templateId is null || string.Equals(template.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))) fields.Add(template.TemplateId);
            // The gathered group and template handles are passed to FindSetupReferencesAsync,
            // whose result is returned as is.
            return await FindSetupReferencesAsync(catalogUid, fields);
        }
        catch (Exception) { return new(Array.Empty<SetupDeckReference>(), new[] { deckAssetPath }); }
    }
}
