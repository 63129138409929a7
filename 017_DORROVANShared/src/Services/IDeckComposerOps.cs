using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.Storage;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Abstracts all server interactions needed by the DeckComposer.
/// Implementations handle platform-specific transport (TRPC, etc.).
/// </summary>
public interface IDeckComposerOps
{
    // ─── Asset Loading ───

    Task<DeckDefinition?> LoadDeckDefinitionAsync(string projectUid, string deckAssetPath);

    /// <summary>
    /// AD-side per-uid write coordinator. Prefer this over the legacy
    /// <see cref="SaveDeckDefinitionAsync"/> — direct IDeckComposerOps.Save
    /// calls bypass the SemaphoreSlim that closes the v107→v114 clobber race.
    /// </summary>
    DeckDefinitionStore DeckStore { get; }

    /// <summary>
    /// preferThumbnail defaults to false, so callers get the full image unless they ask otherwise.
    /// </summary>
    Task<string?> ResolveAssetImageAsync(string projectUid, string assetKey, bool preferThumbnail = false);

    /// <summary>
    /// Null result means no manifest could be loaded; callers must handle it rather than assume an
    /// empty manifest.
    /// </summary>
    Task<KeywordManifest?> LoadKeywordManifestAsync(string projectUid);

    /// <summary>
    /// Marked obsolete as a warning only, so existing callers still compile; new writes should go
    /// through DeckStore.
    /// </summary>
    [Obsolete(
        "Use IDeckComposerOps.DeckStore for write coordination. Direct " +
        "saves bypass the per-key SemaphoreSlim that closes the v107→v114 " +
        "clobber race.",
        error: false)]
    Task<bool> SaveDeckDefinitionAsync(string projectUid, string deckAssetPath, DeckDefinition deckDef);

    /// <summary>
    /// No result is returned, so a failed save can only surface as an exception from the task.
    /// </summary>
    Task SaveKeywordManifestAsync(string projectUid, KeywordManifest manifest);

    /// <summary>
    /// The path names the template envelope, not a card instance; null when nothing loads.
    /// </summary>
    Task<CardDefinition?> LoadCardTemplateAsync(string projectUid, string templateEnvelopePath);

    // ─── Card Instance Operations ───

    /// <summary>
    /// Create a batch of card instances. Returns paths of created instances.
    /// </summary>
    /// <param name="onInstanceSaved">
    /// Optional callback fired after each disk write so the caller can keep
    /// the in-memory deck snapshot in sync with disk progressively.
    /// </param>
    /// <remarks>
    /// AD's <c>DeckComposerState.CreateCardInstanceBatchAsync</c> wraps this
    /// in a <c>DeckEditorContext.WithWriteLockAsync</c>. Callers using
    /// non-AD view-models that wrap there too should do the same — the lock
    /// closes the dual-write race between this method and MCP new_card_instance.
    /// </remarks>
    Task<List<string>> CreateCardInstanceBatchAsync(
        string projectUid,
        string deckAssetPath,
        List<CardInstanceData> instances,
        Action? onInstanceSaved = null);

    /// <summary>
    /// Delete card instance files by their extension-less logical paths.
    /// </summary>
    /// <remarks>
    /// No write-lock needed: uid-keyed file delete is independent of deck def.
    /// </remarks>
    Task DeleteCardInstancesAsync(string projectUid, string deckAssetPath, List<string> cardPaths);

    // ─── Folder Operations ───

    Task<LibraryFolderManifest?> LoadFolderManifestAsync(string projectUid);

    /// <summary>
    /// Load full card instance data for a single card. Used by the detail panel.
    /// </summary>
    Task<CardInstanceData?> LoadCardInstanceDataAsync(string projectUid, string cardInstancePath);

    /// <summary>
    /// Subscribe to a textures map key with an incremental callback
    /// that fires once per actual change (websocket push or publish).
    /// Returns a retrieval handle; callers MUST call
    /// <see cref="CancelTextureSubscription"/> when the consumer is
    /// done, unless the implementation explicitly expects otherwise.
    ///
    /// ⚠ Reentrancy constraint on the Android bridge: this call
    /// internally invokes <c>runOnJsThread</c> synchronously. On
    /// Android LocalCardRenderProvider dispatches its bitmap-decode
    /// work via Dispatchers.IO; adding readHandle awaits there WILL
    /// deadlock with the pipeline-render path in CardRenderer.kt.
    ///
    /// The default impl returns 0 (dummy handle). IDeckComposerOps impls
    /// that do implement it MUST pair up the opposite cancel call.
    /// </summary>
    public long SubscribeToTextureBytes(string projectUid, string assetKey, Action<string?> onChangedDataUrl) => 0L;

    /// <summary>
    /// Cancel an active texture-bytes IPC subscription. Releases the
    /// MCP-side pair (off on desktop, cancelWebsocketScriptMessage on
    /// VPlayer). MAY be called with 0 (dummy handle no-op).
    /// </summary>
    public void CancelTextureSubscription(long handle) { }

    /// <summary>
    /// Subscribe to a card-template IndexMap entry. The callback fires
    /// once per actual change — initial value (or empty) is delivered
    /// immediately, then one ping per websocket push that modifies the
    /// 'cards' map. Use this on deck switch to detect inner template-
    /// card edits without polling.
    /// Returns a retrieval handle; callers MUST call
    /// <see cref="CancelCardTemplateSubscription"/> when done, unless
    /// the implementation explicitly expects otherwise.
    /// </summary>
    public long SubscribeToCardTemplateDefinition(string projectUid, string templateId, Action onChanged) => 0L;

    /// <summary>
    /// Cancel an active card-template IndexMap subscription.
    /// MAY be called with 0 (dummy handle no-op).
    /// </summary>
    public void CancelCardTemplateSubscription(long handle) { }

    /// <summary>
    /// Live accessor for per-key monotonic version counter. PaintedCardImageSource
    /// reads this before building each provider key, so after a texture mutation
    /// the next render lands under a new key — no manual cache invalidation
    /// needed (versioning IS the invalidation contract).
    ///
    /// Default returns 0 — correct for all non-Android platforms today since
    /// no multi-device push exists yet. Sync-aware implementations (Android
    /// VPlayer) persist server-pushed round numbers + update this accessor
    /// synchronously on publish-pull-replay.
    ///
    /// Contract: callers MUST treat this as non-blocking. Implementations
    /// use synchronous KVS reads — cost is per-render string alloc, not I/O.
    /// </summary>
    public int GetAssetVersion(string projectUid, string assetKey) => 0;

    /// <summary>
    /// Await authoritative per-key asset versions for <paramref name="projectUid"/>.
    /// Implementations consolidate every cold-start warm path here — the
    /// Android bridge fires the id=16 ASSET_VERSIONS_WARM IPC; ops bridges
    /// with local KV access (desktop BGU, dummy, VPlayerOpsBridge) can
    /// use the default no-op since their in-memory scalars are already
    /// fresh at first render.
    ///
    /// <paramref name="refreshFromServer"/>: when true, the caller has
    /// reason to believe the epoch may have changed under us (e.g. the
    /// provider-side fingerprint guard in <c>CardImageProviders.cs</c>'s
    /// <c>Path.HasTexture</c> message path, or the MODE_TEMPLATE edge
    /// trigger in <c>PaintedCardImageSource.ResolveSkinVersions</c>).
    /// The Android impl lets <c>kvInvokeRaw</c> auto-issue a
    /// <c>publish_pull</c> before its IPC read so the server-side epoch
    /// bumps are materialized client-side first. Default cold-start
    /// callers pass <c>false</c> to keep the warm path zero-cost when
    /// KV already carries fresh values.
    ///
    /// This is the COLD-START warm path. The per-render painted-image
    /// path resolves versions inline by calling this method first
    /// (when CachePolicy says fresh); this method internally coalesces
    /// concurrent callers so only one fetch runs at a time.
    ///
    /// Callers: <c>PaintedCardImageSource.LoadAsync</c> (resolves the
    /// versions it needs, then populates <c>ProviderBase._providerVersion</c>
    /// explicitly), <c>DeckEditorPage.OnAfterRenderAsync</c> (cold-start
    /// warm — discards the return value). Implementations coalesce
    /// concurrent calls so AD callers that overlap with the painted-
    /// image path's inline fetch reuse the cached values.
    /// </summary>
    public Task EnsureAssetVersionsAuthoritativeAsync(string projectUid, bool refreshFromServer = false) => Task.CompletedTask;

    /// <summary>
    /// Per-active-skin pre-baked atlas lookup. Asks the platform layer
    /// whether the round baker already wrote artifacts for
    /// (<paramref name="deckPath"/>, <paramref name="groupId"/>,
    /// <paramref name="sideIndex"/>) and returns those atlas paths if so.
    /// The platform layer is responsible for matching against the active
    /// skin uid + palette theme + deck-def mtime — callers don't need to
    /// thread skin state across this boundary.
    ///
    /// Returns null when no usable artifact exists (no painted skin
    /// applied, no baked round on file, fingerprint mismatch, etc.);
    /// the caller should fall back to live compose.
    ///
    /// Default implementation returns null — desktop and any platform
    /// that does not yet support pre-baked outputs naturally take the
    /// live-bitmap path.
    /// </summary>
    public Task<AtlasInfo?> TryResolvePersistedAtlasAsync(
        string projectUid, string deckPath, string groupId, int sideIndex)
        => Task.FromResult<AtlasInfo?>(null);
}
