using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DORROVAN.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data.Storage;

/// <summary>
/// Wraps a keyed data store so callers address decks by project uid and deck path, and adds the
/// deck-specific mutations on top of it.
/// </summary>
public sealed class DeckDefinitionStore
{
    private readonly IDataStore<DeckDefinition> _store;

    public DeckDefinitionStore(IDataStore<DeckDefinition> store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Null parts become empty, so a null project uid and an empty one address the same entry; for
    /// example project "p1" and deck "decks/a" give the key "p1|decks/a".
    /// </summary>
    private static string Key(string projectUid, string deckPath) =>
        (projectUid ?? string.Empty) + "|" + (deckPath ?? string.Empty);

    /// Loads a deck definition and takes a hold on it (see IDataStore.AcquireAsync).
    /// Pair with Release.
    public Task<DeckDefinition> AcquireAsync(string projectUid, string deckPath)
        => _store.AcquireAsync(Key(projectUid, deckPath));

    public void Release(string projectUid, string deckPath)
        => _store.Release(Key(projectUid, deckPath));

    /// Synchronous view for state queries; null when not cached.
    public DeckDefinition Peek(string projectUid, string deckPath) => _store.Peek(Key(projectUid, deckPath));

    public Task FlushAsync(string projectUid, string deckPath) => _store.FlushAsync(Key(projectUid, deckPath));

    public bool IsDirty(string projectUid, string deckPath) => _store.IsDirty(Key(projectUid, deckPath));

    /// Applies a wholesale deck-document rewrite through the store so the cached def
    /// reflects it and no later flush writes the old in-memory document back over it.
    /// The rewritten JSON is parsed and its persisted fields are copied onto the cached
    /// def, which is then flushed. No-op when the deck is not cached.
    public async Task ApplyRewriteAsync(string projectUid, string deckPath, string rewrittenJson, string reason)
    {
        // Checked before parsing, so an uncached deck is skipped even when the JSON would not
        // parse.
        if (!_store.IsCached(Key(projectUid, deckPath))) return;
        DeckDefinition rewritten = JsonConvert.DeserializeObject<DeckDefinition>(rewrittenJson)
            ?? throw new InvalidOperationException(
                $"Rewritten deck definition for '{deckPath}' did not parse.");
        // The hold keeps the cached def in place across the mutation and the flush; Release in
        // finally gives it back even when either of them throws.
        await AcquireAsync(projectUid, deckPath);
        try
        {
            // Fields are copied onto the cached instance rather than replacing it, so holders of
            // that instance see the rewritten values.
            await MutateAsync(projectUid, deckPath, d =>
            {
                // Copy every persisted field.
                foreach (FieldInfo f in s_persistedFields)
                    f.SetValue(d, f.GetValue(rewritten));
            }, reason);
            // Flushed right away so the rewrite is persisted now instead of waiting for a later
            // write.
            await FlushAsync(projectUid, deckPath);
        }
        finally
        {
            Release(projectUid, deckPath);
        }
    }

    /// Persisted fields: instance fields without JsonIgnore/NonSerialized, resolved once.
    private static readonly FieldInfo[] s_persistedFields =
        typeof(DeckDefinition)
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => !f.IsDefined(typeof(JsonIgnoreAttribute), false) && !f.IsDefined(typeof(NonSerializedAttribute), false))
            .ToArray();

    /// Forwards the underlying store's change notification.
    public event Action<string, DeckDefinition, string> OnChanged
    {
        add => _store.OnChanged += value;
        remove => _store.OnChanged -= value;
    }

    /// <summary>
    /// Stamp writes pass this debounce to the store; atlas, fan-thumbnail and thumbnail-version
    /// stamps use it, while structural edits do not.
    /// </summary>
    private static readonly TimeSpan StampDebounce = TimeSpan.FromSeconds(5);

    public Task MutateAsync(string projectUid, string deckPath, Action<DeckDefinition> mutator, string? reason = null)
        => _store.MutateAsync(Key(projectUid, deckPath), mutator, reason);

    public Task SetGroupAtlasAsync(string projectUid, string deckPath, string groupId, int sideIndex, AtlasInfo atlas)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            var g = def.GenerationGroups?.FirstOrDefault(x => x?.Id == groupId);
            if (g == null) return;
            // Side index 2 means the back atlas; every other value, including 0, 1 and negatives,
            // writes the thumbnail atlas.
            if (sideIndex == 2) g.BackAtlas = atlas; else g.ThumbnailAtlas = atlas;
        }, $"atlas:{sideIndex}:{groupId}", debounce: StampDebounce);

    /// Stamps the small-variant metadata onto the group's atlas, but only while that atlas
    /// is still the one identified by expectedAssetPath and expectedContentHash.
    public Task SetGroupAtlasSmallVariantAsync(string projectUid, string deckPath, string groupId, int sideIndex,
        string expectedAssetPath, string expectedContentHash,
        string smallAssetPath, int smallWidth, int smallHeight, int smallCellHeight, int smallGridCols, int smallGridRows)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            var g = def.GenerationGroups?.FirstOrDefault(x => x?.Id == groupId);
            // A missing group, a missing atlas or a null group list all end in a silent no-op.
            var atlas = sideIndex == 2 ? g?.BackAtlas : g?.ThumbnailAtlas;
            if (atlas == null) return;
            // If the atlas was replaced after the small variant was produced, the path or hash
            // differs and the stale metadata is dropped; the comparison is ordinal, so case
            // matters.
            if (!string.Equals(atlas.AssetPath, expectedAssetPath, StringComparison.Ordinal)) return;
            if (!string.Equals(atlas.ContentHash, expectedContentHash, StringComparison.Ordinal)) return;
            atlas.SmallAssetPath = smallAssetPath;
            atlas.SmallWidth = smallWidth;
            atlas.SmallHeight = smallHeight;
            atlas.SmallCellHeight = smallCellHeight;
            atlas.SmallGridCols = smallGridCols;
            atlas.SmallGridRows = smallGridRows;
        }, $"atlas-small:{sideIndex}:{groupId}");

    public Task SetFanThumbnailContentHashAsync(string projectUid, string deckPath, string hash)
        => _store.MutateAsync<string>(Key(projectUid, deckPath),
            def => def.FanThumbnailContentHash = hash, "fan-thumb-hash", debounce: StampDebounce);

    public Task SetCardThumbnailVersionAsync(string projectUid, string deckPath, string cardPath, string hash)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            // Thumbnail versions are keyed by card path, and a later stamp for the same path
            // overwrites the earlier one.
            def.CardThumbnailVersions ??= new Dictionary<string, string>();
            def.CardThumbnailVersions[cardPath] = hash;
        }, "thumb-version", debounce: StampDebounce);

    public Task SetCardThumbnailVersionsAsync(string projectUid, string deckPath, IReadOnlyDictionary<string, string> stamps)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            def.CardThumbnailVersions ??= new Dictionary<string, string>();
            // On a duplicate key the later value wins; an empty map still runs the mutation, with
            // reason "thumb-versions:0".
            foreach (var kv in stamps)
                def.CardThumbnailVersions[kv.Key] = kv.Value;
        }, $"thumb-versions:{stamps.Count}", debounce: StampDebounce);

    public Task AddGenerationGroupAsync(string projectUid, string deckPath,
        DeckGenerationGroup group, DeckTemplateEntry? template = null)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            def.GenerationGroups ??= new List<DeckGenerationGroup>();
            // The group and template are appended without a duplicate check, so adding one id
            // twice leaves two entries.
            def.GenerationGroups.Add(group);
            if (template != null)
            {
                def.Templates ??= new List<DeckTemplateEntry>();
                def.Templates.Add(template);
            }
        }, "add-group");

    public Task RenameGroupAsync(string projectUid, string deckPath, string groupId, string newName)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            // Only the first group with a matching id is renamed; an unknown id changes nothing.
            var g = def.GenerationGroups?.FirstOrDefault(x => x?.Id == groupId);
            if (g != null) g.Name = newName;
        }, "rename:" + groupId);

    // alsoRemoveTemplate: when true, the templates matching the group's TemplateId are
    // removed from Templates as well.
    public Task DeleteGroupAsync(string projectUid, string deckPath, string groupId, bool alsoRemoveTemplate = false)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            if (def.GenerationGroups == null) return;
            var g = def.GenerationGroups.FirstOrDefault(x => x?.Id == groupId);
            if (g == null) return;
            def.GenerationGroups.Remove(g);
            // Template ids are compared ordinally here, while DeleteTemplateAndGroupAsync ignores
            // case.
            if (alsoRemoveTemplate && !string.IsNullOrEmpty(g.TemplateId) && def.Templates != null)
                def.Templates.RemoveAll(t => t?.TemplateId == g.TemplateId);
        }, "delete-group:" + groupId);

    /// <summary>
    /// Removes a template and every generation group that renders it in one mutation, drops
    /// the removed cards' thumbnail stamps, and reports what was removed (group ids, card
    /// instance paths and image assets no surviving group still references) so the caller
    /// can clean up.
    /// </summary>
    public async Task<RemovedTemplateArtifacts> DeleteTemplateAndGroupAsync(string projectUid, string deckPath, string templateId)
    {
        // Filled inside the mutator, so its contents are complete only after MutateAsync has
        // finished.
        var removed = new RemovedTemplateArtifacts();
        await _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            // An empty or null template id removes nothing and returns empty artifacts.
            if (string.IsNullOrEmpty(templateId)) return;

            def.Templates?.RemoveAll(t => string.Equals(t?.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));

            var removedGroups = new List<DeckGenerationGroup>();
            if (def.GenerationGroups != null)
            {
                // Walks backwards so that RemoveAt leaves the indexes still to be visited
                // unchanged.
                for (int i = def.GenerationGroups.Count - 1; i >= 0; i--)
                {
                    var g = def.GenerationGroups[i];
                    if (g == null || !string.Equals(g.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    removed.GroupIds.Add(g.Id);
                    CollectRemovedCardPaths(g, removed.CardInstancePaths);
                    removedGroups.Add(g);
                    def.GenerationGroups.RemoveAt(i);
                }
            }

            // The stamps are dropped in the same mutation, so no stamp is left for a card that is
            // gone.
            if (def.CardThumbnailVersions != null)
            {
                foreach (var path in removed.CardInstancePaths)
                    def.CardThumbnailVersions.Remove(path);
            }

            // Computed against the groups left after removal, so an image still used by a
            // surviving group is not reported as orphaned.
            removed.ImageAssetPaths.AddRange(
                ComputeOrphanedImageAssets(removedGroups, def.GenerationGroups));
        }, "delete-template:" + templateId).ConfigureAwait(false);
        return removed;
    }

    // Embedded instances map to cards/{CardGuid}.cardInstance.json; CardInstancePaths are
    // taken as they are. Paths already in the sink or seen before are skipped.
    private static void CollectRemovedCardPaths(DeckGenerationGroup group, List<string> sink)
    {
        // Seeded from the sink so that paths already collected from earlier groups are not added a
        // second time.
        var seen = new HashSet<string>(sink, System.StringComparer.Ordinal);
        void add(string? path)
        {
            if (!string.IsNullOrEmpty(path) && seen.Add(path)) sink.Add(path);
        }
        if (group.CardInstances != null)
            foreach (var ci in group.CardInstances)
                if (ci != null && !string.IsNullOrEmpty(ci.CardGuid))
                    add("cards/" + ci.CardGuid + ".cardInstance.json");
        if (group.CardInstancePaths != null)
            foreach (var p in group.CardInstancePaths)
                add(p);
    }

    // Image assets a group references: the per-group atlas file names, its atlases' stored
    // paths and its embedded cards' front images.
    private static void CollectRemovedImageAssets(DeckGenerationGroup group, HashSet<string> sink)
    {
        // The atlas file names follow from the group id, so they are reported even when the group
        // holds no stored atlas path.
        if (!string.IsNullOrEmpty(group.Id))
        {
            sink.Add("cards/group_" + group.Id + ".atlas.png");
            sink.Add("cards/group_" + group.Id + ".backatlas.png");
            sink.Add("cards/group_" + group.Id + ".atlas.small.png");
            sink.Add("cards/group_" + group.Id + ".backatlas.small.png");
            sink.Add("cards/group_" + group.Id + ".atlas.small.webp");
            sink.Add("cards/group_" + group.Id + ".backatlas.small.webp");
        }
        if (!string.IsNullOrEmpty(group.ThumbnailAtlas?.AssetPath)) sink.Add(group.ThumbnailAtlas!.AssetPath!);
        if (!string.IsNullOrEmpty(group.BackAtlas?.AssetPath)) sink.Add(group.BackAtlas!.AssetPath!);
        if (!string.IsNullOrEmpty(group.ThumbnailAtlas?.SmallAssetPath)) sink.Add(group.ThumbnailAtlas!.SmallAssetPath!);
        if (!string.IsNullOrEmpty(group.BackAtlas?.SmallAssetPath)) sink.Add(group.BackAtlas!.SmallAssetPath!);
        if (group.CardInstances != null)
            foreach (var ci in group.CardInstances)
                if (ci != null && !string.IsNullOrEmpty(ci.FrontImagePath)) sink.Add(ci.FrontImagePath!);
    }

    /// <summary>
    /// Image-asset paths referenced by <paramref name="removedGroups"/> that no group in
    /// <paramref name="survivingGroups"/> still references (compared case-insensitively).
    /// </summary>
    public static List<string> ComputeOrphanedImageAssets(
        IEnumerable<DeckGenerationGroup>? removedGroups,
        IEnumerable<DeckGenerationGroup>? survivingGroups)
    {
        var removed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (removedGroups != null)
            foreach (var g in removedGroups)
                if (g != null) CollectRemovedImageAssets(g, removed);
        // With nothing removed, the surviving groups are not scanned at all.
        if (removed.Count == 0) return new List<string>();

        if (survivingGroups != null)
        {
            var surviving = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var g in survivingGroups)
                if (g != null) CollectRemovedImageAssets(g, surviving);
            // A null surviving list counts as no survivors, so every collected path is returned.
            removed.ExceptWith(surviving);
        }
        // The result comes from a hash set, so the order of the returned paths is not fixed.
        return new List<string>(removed);
    }

    /// <summary>
    /// JArray form of the overload above: splits the groups by TemplateId into removed
    /// (matching <paramref name="templateId"/>) and surviving ones. An element that isn't an
    /// object or fails to deserialize yields an empty list.
    /// </summary>
    public static List<string> ComputeOrphanedImageAssets(JArray? generationGroups, string? templateId)
    {
        if (generationGroups == null || string.IsNullOrEmpty(templateId))
            return new List<string>();

        var removedGroups = new List<DeckGenerationGroup>();
        var survivingGroups = new List<DeckGenerationGroup>();
        foreach (var token in generationGroups)
        {
            // One bad element makes the whole result empty instead of partial, so nothing is
            // reported for deletion from a list that could not be read.
            if (token is not JObject jo) return new List<string>();
            DeckGenerationGroup? group;
            try { group = jo.ToObject<DeckGenerationGroup>(); }
            catch (JsonException) { return new List<string>(); }
            if (group == null) return new List<string>();
            // The template id is read from the raw JSON, not from the deserialized group.
            var tid = jo["TemplateId"]?.ToString();
            (string.Equals(tid, templateId, StringComparison.OrdinalIgnoreCase)
                ? removedGroups
                : survivingGroups).Add(group);
        }
        return ComputeOrphanedImageAssets(removedGroups, survivingGroups);
    }

    /// <summary>
    /// Artifacts collected by DeleteTemplateAndGroupAsync for cleanup after the deletion.
    /// Paths are deck-relative.
    /// </summary>
    public sealed class RemovedTemplateArtifacts
    {
        public List<string> GroupIds { get; } = new List<string>();
        public List<string> CardInstancePaths { get; } = new List<string>();
        public List<string> ImageAssetPaths { get; } = new List<string>();
    }

    public Task BumpGenerationVersionAsync(string projectUid, string deckPath)
        => _store.MutateAsync<int>(Key(projectUid, deckPath), def => def.GenerationVersion++, "bump-gen-version");

    public Task ReplaceGroupCardInstancesAsync(string projectUid, string deckPath, string groupId, List<CardInstanceData> cards)
        => _store.MutateAsync(Key(projectUid, deckPath), def =>
        {
            var g = def.GenerationGroups?.FirstOrDefault(x => x?.Id == groupId);
            // The list is assigned by reference, so later changes the caller makes to it show up
            // in the group.
            if (g != null) g.CardInstances = cards;
        }, "replace-instances:" + groupId);
}
