using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Abstracts platform operations needed by the Game Components page.
/// Kind routing in the VM calls into this for creates/deletes/badge reads;
/// manifest reads walk the YAML rev-counter chain — both share this seam.
/// </summary>
public interface IGameComponentsOps
{
    // ─── Manifest / Change Notification ───

    /// <summary>
    /// Fires whenever the project's manifest version changes (rename; per-kind
    /// component created/deleted via InformGameComponentCreated/_Deleted).
    /// VM's handler re-reads + repaints.
    /// </summary>
    event Action<LibraryFolderManifest>? OnManifestChanged;

    /// <summary>
    /// Only one subscription is implied: the unsubscribe call takes no project id.
    /// </summary>
    void SubscribeToManifestChanges(string projectUid);

    /// <summary>
    /// Pair with SubscribeToManifestChanges so OnManifestChanged stops firing for the old project.
    /// </summary>
    void UnsubscribeFromManifestChanges();

    /// <summary>
    /// Read the latest LibraryFolderManifest. Used on initial load.
    /// </summary>
    Task<LibraryFolderManifest?> GetFolderManifestAsync(string projectUid);

    /// <summary>
    /// Per-asset display name. Manifest cache lookup + BGU fallback on cold-start miss
    /// (matches the legacy GameComponentsPage.razor --name-for-entry contract).
    /// </summary>
    Task<string?> GetDisplayNameAsync(string projectUid, string assetPath);

    /// <summary>
    /// Batched display-name resolution for the entries in <paramref name="manifest"/>.
    /// Returns a dict keyed by logical path → name.
    /// </summary>
    Task<Dictionary<string, string>> ResolveDisplayNamesAsync(
        string projectUid, LibraryFolderManifest manifest);

    /// <summary>
    /// Returns the kind-action asset paths from the manifest (
    /// kinds+actions entries; no item-enumeration (EntryItemCollapse)):
    /// each actionName maps to its <c>actions.{actionName}.target</c> path
    /// when the verb is in <c>GameComponentKindActions.All</c> keys, and
    /// to <c>kinds.{kindKey}.target</c> when actionName is empty. The rev
    /// counter (key "c") is skipped — it's the action-path increment
    /// signal, never a target path.
    /// </summary>
    List<string> GetVisibleComponentPaths(LibraryFolderManifest manifest);

    /// <summary>
    /// Infer the <see cref="GameComponentKind"/> for a manifest path by walking
    /// the typed <c>GameComponent</c> action paths against the input path.
    /// Returns null for paths outside manifest action references (hide row).
    /// Replaces the legacy <c>--glob</c> ResolveToKind.
    /// </summary>
    GameComponentKind? ResolveKind(string assetPath);

    /// <summary>
    /// Per-kind badge. Same logic as the legacy Badges.razor.cs but exposed for AD's
    /// Avalonia row's per-row badge oval. Returns a structured BadgeInfo with the
    /// text/class plus the bare-minimum typed properties the row needs (seat count
    /// for playfield, sides for dice).
    /// </summary>
    Task<ComponentBadgeInfo?> GetComponentBadgeAsync(string projectUid, string assetPath, GameComponentKind kind);

    /// <summary>
    /// Read the per-component rev counter for the row-hash include that drives
    /// the body.js outerHTML replace. Supports a basic version-only path for
    /// callers that don't want a full badge resolution on each repaint
    /// (e.g. cold-start).
    /// </summary>
    int GetComponentVersion(string projectUid, string assetPath);

    /// <summary>
    /// Names of the templates inside a deck composer (analog of legacy ----variant
    /// extraction).
    /// </summary>
    Task<List<string>> GetDeckTemplateNamesAsync(string projectUid, string assetPath);

    /// <summary>
    /// Phase 18b — deck detail row card-count derives from these template
    /// infos. Returned list mirrors GetDeckTemplateNamesAsync's ordering (stored
    /// template-list order).
    /// </summary>
    Task<List<DeckTemplateInfo>> GetDeckTemplateInfosAsync(string projectUid, string assetPath);

    // ─── Create Operations ───

    /// <summary>
    /// Create a new deck in the library. Returns the deck asset id (or whatever the
    /// platform's create-call returns; the GameComponents VM doesn't read this).
    /// </summary>
    Task<string?> CreateDeckAsync(string projectUid, string deckName);

    /// <summary>
    /// Phase 18d-3b — clone a shipped DORROVAN layout library component into a fresh
    /// user-owned deck asset. Inherits the layout's mounts so the new deck
    /// starts with the layout's slot presentation already applied; designer
    /// then drops cardTemplates into the layout slots and adjusts the per-mount
    /// transform / image fields via the per-mount property panel.
    ///
    /// <paramref name="layoutId"/> is the slashed shipped-library logical path
    /// (e.g. <c>DORROVAN/LibraryArea/layouts/big-hero</c>).
    /// </summary>
    Task<DeckFromLayoutResult> CreateDeckFromLayoutAsync(
        string projectUid,
        string deckName,
        string layoutId,
        IProgress<DuplicationProgress>? progress = null);

    /// <summary>
    /// Create from a team template. <paramref name="name"/> is BOTH the duped
    /// component's name and its containing folder (the ripple root); rename/
    /// move of the result is a separate per-component action, not here.
    /// </summary>
    Task<string> CreateFromTeamTemplateAsync(
        string projectUid,
        string templateId,
        string name,
        bool includeDevOnly,
        IProgress<DuplicationProgress>? progress = null);

    /// <summary>
    /// Create a new card template. <paramref name="cardSize"/> seeds the new
    /// template's authored size; null = schema default.
    /// </summary>
    Task<string?> CreateCardTemplateAsync(
        string projectUid,
        string templateName,
        CardSizeData? cardSize = null);

    /// <summary>
    /// Create a new playfield with the given seat count + name. The manifest's
    /// players array (which Playfields page uses to gather seat count) reads
    /// NumberOfPlayersComponent, NOT PlayersComponent.
    ///
    /// Project-first pattern: ops bridge generates a playfield-template with
    /// NumberOfPlayersComponent + NameComponent, copies to library under
    /// playfields/{playfieldName}/, backgrounds the manifest refresh, and
    /// awaits fully-completed before returning. Returns the created
    /// playfield's asset path for stub-link build on AD.
    /// </summary>
    Task<string?> CreatePlayfieldAsync(
        string projectUid,
        int numberOfPlayers,
        string playfieldName);

    /// <summary>
    /// Create a new dice — Phase 17c-1.
    /// Project-first pattern: ops bridge generates a dice-template with
    /// SidesComponent.index = sides + NameComponent at
    /// DiceReferenceValues.index, copies to library under
    /// Library/LibraryArea/standalonecomponents/dices/{diceName}/, backgrounds the
    /// manifest refresh, and awaits fully-completed before returning the
    /// asset path for stub-link build on AD.
    /// <para>coinAlignment: north ≡0°; clockwise positive.</para>
    /// </summary>
    Task<string?> CreateDiceAsync(
        string projectUid,
        string diceName,
        int sides,
        int coinAlignment = 0,
        float edgeRadius = 0f);

    /// <summary>
    /// Token component Create.
    /// Token components carry composed PNGs (token-clipped.png,
    /// token-unclipped.png). The ops bridge dispatches generate-asset for
    /// the new container then copies it to library.
    /// </summary>
    Task<string?> CreateTokenAsync(
        string projectUid,
        string tokenName);

    /// <summary>
    /// Create a playmat component. <paramref name="definition"/> is optional;
    /// <paramref name="progress"/> reports live progress for the cross-project
    /// playmat accept path.
    /// </summary>
    Task<string?> CreatePlaymatAsync(
        string projectUid,
        string playmatName,
        PlaymatDefinition? definition = null,
        IProgress<DuplicationProgress>? progress = null);

    /// <summary>
    /// Read-merge-write a playmat's per-project override
    /// (PlaymatSetupComponent.playmatDefinition). Loads the resolved component
    /// (<c>app/playmat_definition_get</c>), applies <paramref name="mutate"/>
    /// to a working copy and saves it. Returns the resolved component name.
    /// </summary>
    Task<string?> UpdatePlaymatDefinitionAsync(
        string projectUid,
        string componentName,
        Func<PlaymatDefinition, string> mutate);

    /// <summary>
    /// Empty square-grid board.
    /// <paramref name="boardName"/>: naming parity with playmats/dice/tokens.
    /// </summary>
    Task<string?> CreateBoardAsync(string projectUid, string? boardName);

    /// <summary>
    /// Empty RulesComponent. Rules opens a full page (not a blade); the caller
    /// (GameComponentsVM.OpenRulesAsync) navigates after this resolves.
    /// </summary>
    Task<string?> CreateRulesAsync(string projectUid);

    /// <summary>
    /// v32au — the single RulesComponent's asset path if one already exists,
    /// else null. Rules singleton guard: OpenRulesAsync opens the existing
    /// component instead of creating a duplicate.
    /// </summary>
    Task<string?> GetExistingRulesPathAsync(string projectUid);

    /// <summary>
    /// v32au — the single AIComponent's asset path if one already exists, else
    /// null. AI singleton guard: OpenAiAsync opens the existing component
    /// instead of creating a duplicate.
    /// </summary>
    Task<string?> GetExistingAiPathAsync(string projectUid);

    // ─── Rename Operations ───

    /// <summary>
    /// Rename any component type by updating its internal name field.
    /// The renamer knows the shape of each component's name-carrying node.
    /// </summary>
    Task<bool> RenameComponentAsync(string projectUid, string assetPath, string newName);

    // ─── Delete Operations ───

    /// <summary>
    /// Delete a deck composer by id.
    /// </summary>
    Task<bool> DeleteDeckComposerAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete a deck release (deck.composer-card).
    /// </summary>
    Task<bool> DeleteDeckReleaseAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete a playfield.
    /// </summary>
    Task<bool> DeletePlayfieldAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete the dice at <paramref name="assetPath"/> via the 3-arg
    /// delete_game_component bundle dispatch.
    /// </summary>
    Task<bool> DeleteDiceAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete a token — 3-arg bundle dispatch.
    /// </summary>
    Task<bool> DeleteTokenAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete a playmat — 3-arg bundle dispatch.
    /// </summary>
    Task<bool> DeletePlaymatAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete a board — 3-arg bundle dispatch.
    /// </summary>
    Task<bool> DeleteBoardAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete rules — 3-arg bundle dispatch.
    /// </summary>
    Task<bool> DeleteRulesAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Delete AI — 3-arg bundle dispatch.
    /// </summary>
    Task<bool> DeleteAiAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Duplicate a deck composer. The duplicateTemplates parameter is retained
    /// for call-site compatibility.
    /// </summary>
    Task<string?> DuplicateDeckComposerAsync(string projectUid, string assetPath, string newName, bool duplicateTemplates);

    /// <summary>
    /// Duplicate a deck from one project to another.
    ///
    /// Same folder/template contract as DuplicateDeckComposerAsync, but the deck
    /// library folder lives in the source project. Used when the source project
    /// is read-only (e.g. DORROVAN).
    /// </summary>
    Task<string?> DuplicateDeckComposerCrossProjectAsync(string sourceProjectUid, string sourceAssetPath, string targetProjectUid, string newName);

    /// <summary>
    /// Duplicate a deck release.
    /// </summary>
    Task<string?> DuplicateDeckReleaseAsync(string projectUid, string assetPath, string newName);

    /// <summary>
    /// Duplicate a playfield. Same two-step pattern: dup_game_component playfield →
    /// rename_game_component playfield.
    /// </summary>
    Task<string?> DuplicatePlayfieldAsync(string projectUid, string assetPath, string newName);

    /// <summary>
    /// Duplicate a dice (Phase 17c-3b) — same dup + rename pattern.
    /// </summary>
    Task<string?> DuplicateDiceAsync(string projectUid, string assetPath, string newName);

    /// <summary>
    /// Duplicate a token — dup + rename pattern.
    /// </summary>
    Task<string?> DuplicateTokenAsync(string projectUid, string assetPath, string newName);

    /// <summary>
    /// Duplicate a playmat — dup + rename pattern.
    /// </summary>
    Task<string?> DuplicatePlaymatAsync(string projectUid, string assetPath, string newName);

    /// <summary>
    /// Duplicate a board — dup + rename pattern.
    /// </summary>
    Task<string?> DuplicateBoardAsync(string projectUid, string assetPath, string newName);

    // ─── Two-Step Nested FK Sweep ───

    /// <summary>
    /// Ensure a cardTemplate's templateToken is referenced in the given deck's
    /// TemplateStack. Returns true if added (or already present).
    /// <paramref name="cardSize"/> optionally carries the template's size.
    /// </summary>
    Task<bool> EnsureTemplateInDeckAsync(string projectUid, string deckPath, string templatePath, CardSizeData? cardSize = null);

    /// <summary>
    /// Combined validity gate + lazy nested-FK fix in one MCP round.
    /// Bundle `validate_and_prepare_deck` = validate + add_missing_templates +
    /// commit. Opens the deck through DeckDefinition.open, checks finalized/size,
    /// lazy-fixes untethered cardTemplateParts, commits iff applied.
    /// </summary>
    Task<bool> ValidateAndPrepareDeckAsync(string projectUid, string assetPath, IProgress<OperationProgress>? progress = null);

    /// <summary>
    /// Per-playfield versionCounter via getVersionCounter.
    /// </summary>
    Task<int> GetPlayfieldVersionAsync(string projectUid, string assetPath);

    /// <summary>
    /// Whether the deck has cached atlas artifacts for the current product size.
    /// Gates the play-mode fan tip on the deck composer page. Default returns false.
    /// </summary>
    Task<bool> IsDeckBakedAsync(string projectUid, string deckPath) => Task.FromResult(false);

    /// <summary>
    /// Fire the dice asset-Bake routine for the dice at
    /// <paramref name="diceAssetPath"/>. Default is a no-op.
    /// </summary>
    Task BakeDiceAtlasAsync(string projectUid, string diceAssetPath) => Task.CompletedTask;

    /// <summary>
    /// Delete with explicit Setup-referenced override. Same VPlayer "Manage
    /// Setup" pattern as templates: remove the deck, then navigate to Setup so
    /// the designer can strip the now-orphan references.
    /// </summary>
    Task<bool> DeleteDeckComposerAsync(string projectUid, string assetPath, bool force)
        => force
            ? throw new NotSupportedException("This platform does not support overriding Setup references.")
            : DeleteDeckComposerAsync(projectUid, assetPath, (IProgress<OperationProgress>?)null);
}
