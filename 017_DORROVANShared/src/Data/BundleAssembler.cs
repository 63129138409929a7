using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Turns a project's assets into an assembled playfield: the selected playfield's definition and setup timeline, with the decks, keyword manifest, dice and boards that travel with it.
    /// </summary>
    public static class BundleAssembler
    {
        /// <summary>
        /// Suffix identifying a playfield definition among assets discovered by walking a source.
        /// </summary>
        private const string DefinitionSuffix = ".playfield-definition.json";

        /// <summary>
        /// Suffix identifying a deck definition.
        /// </summary>
        private const string DeckDefinitionSuffix = ".deck-definition.json";

        /// <summary>
        /// Suffix identifying the project's keyword manifest.
        /// </summary>
        private const string KeywordManifestSuffix = "_keywordManifest.json";

        /// <summary>
        /// List a source's playfields by name only, without assembling the project.
        ///
        /// <para>The name is the CardName of the playfield's definition. A playfield with no readable definition is returned nameless, with the reason, rather than dropped, so a failed read surfaces in every caller instead of silently shrinking the list.</para>
        /// </summary>
        public static async Task<IReadOnlyList<ProjectPlayfield>> ListPlayfieldsAsync(IProjectAssetSource source)
        {
            ArgumentNullException.ThrowIfNull(source);
            var paths = source.AssetPaths;
            // All envelope and definition reads start here, before any of them is awaited, so they
            // overlap. The loop below then awaits them in list order, so the output keeps the
            // envelope order of the source.
            var reads = PlayfieldEnvelopes(paths)
                .Select(
                    envelope =>
                    {
                        var envId = EnvelopePaths.ExtractEnvelopeId(envelope);
                        var defPath = DefinitionFor(paths, envId, DefinitionSuffix);
                        return (
                            Id: envId,
                            Text: source.ReadTextAsync(envelope),
                            DefPath: defPath,
                            DefinitionText: defPath is null
                                ? Task.FromResult<string?>(null)
                                : source.ReadTextAsync(defPath)
                        );
                    }
                )
                .ToList();
            var playfields = new List<ProjectPlayfield>(reads.Count);
            foreach (var (id, read, defPath, definitionRead) in reads)
            {
                // Envelope metadata is advisory: its absence or a parse failure leaves the title empty.
                var envelopeText = await read;
                var envelopeInfo = envelopeText is null ? null : EnvelopeUtility.GetEnvelopeInfo(envelopeText);
                var title =
                    envelopeInfo is { IsValid: true } && !string.IsNullOrWhiteSpace(envelopeInfo.Name)
                        ? envelopeInfo.Name
                        : null as string;
                var text = await definitionRead;
                // The missing-path check comes after the await because a task was built for every
                // entry. The read for a null path completes at once with null.
                if (defPath is null)
                {
                    playfields.Add(
                        new ProjectPlayfield(id, title, null, "its definition is not in the project")
                    );
                    continue;
                }
                // An empty definition counts as unreadable. Only a definition whose JSON root is
                // an object gets a name, and even then CardNameOf can still return null.
                if (string.IsNullOrEmpty(text))
                {
                    playfields.Add(
                        new ProjectPlayfield(id, title, null, "its definition could not be read")
                    );
                    continue;
                }
                JsonNode? definition;
                try
                {
                    definition = JsonNode.Parse(text);
                }
                catch (JsonException ex)
                {
                    playfields.Add(
                        new ProjectPlayfield(id, title, null, "its definition is not JSON: " + ex.Message)
                    );
                    continue;
                }
                playfields.Add(
                    definition is JsonObject
                        ? new ProjectPlayfield(id, title, CardNameOf(definition), null)
                        : new ProjectPlayfield(id, title, null, "its definition is not a JSON object")
                );
            }
            return playfields;
        }

        /// <summary>
        /// The root playfield envelopes in a source's asset paths, one entry per root definition.
        /// </summary>
        private static List<string> PlayfieldEnvelopes(IReadOnlyList<string> paths) =>
            paths.Where(p => EnvelopePaths.GetEnvelopeType(p).GetValueOrDefault() == EnvelopeType.Playfield).ToList();

        /// <summary>
        /// The first asset path carrying the envelope id and ending in the given suffix.
        /// </summary>
        private static string? DefinitionFor(IReadOnlyList<string> paths, string envId, string suffix) =>
            paths.FirstOrDefault(
                p => p.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                    && p.Contains(envId, StringComparison.Ordinal)
            );

        /// <summary>
        /// The definition's CardName, or null when it is absent or not a string.
        /// </summary>
        private static string? CardNameOf(JsonNode? definition)
        {
            if (definition?["CardName"] is not JsonValue value || value.GetValueKind() != JsonValueKind.String)
            {
                return null;
            }
            return value.GetValue<string>();
        }

        /// <summary>
        /// Assemble the requested playfield (or the first one when no name is given or only one exists) together with its setup timeline, decks, keyword manifest, dice and boards.
        /// </summary>
        public static async Task<AssembledProject?> AssembleAsync(
            IProjectAssetSource source,
            string projectLabel,
            string? playfieldName
        )
        {
            ArgumentNullException.ThrowIfNull(source);
            var paths = source.AssetPaths;
            var pathSet = new HashSet<string>(paths, StringComparer.Ordinal);
            var playfields = PlayfieldEnvelopes(paths);
            if (playfields.Count == 0)
            {
                throw new BundleAssemblyException(
                    $"project '{projectLabel}' has no playfield",
                    null,
                    null
                );
            }

            // Selection happens before any component read, because the sidecar path and the
            // folder-name lookup both depend on the chosen envelope id.
            var (envId, defPath, defaulted) = await SelectPlayfieldAsync(
                source,
                playfields,
                playfieldName,
                (id, suffix) => DefinitionFor(paths, id, suffix)
            );
            // After the fallback in SelectPlayfieldAsync the id may be the raw requested name,
            // which matches no envelope. The folder-name lookup is then skipped rather than run
            // against a made-up path.
            var selectedEnvelope = playfields.FirstOrDefault(
                p => string.Equals(EnvelopePaths.ExtractEnvelopeId(p), envId, StringComparison.Ordinal)
            );
            // The folder-name lookup and the sidecar read are started before the definition read
            // is awaited, so they overlap with it. The lookup is only awaited at the end, and then
            // only up to FolderNameTimeout.
            var cardNameTask = selectedEnvelope is { } envelope
                ? source.DisplayNameAsync(envelope)
                : Task.FromResult<string?>(null);
            var sidecarPath = ExistingPath(pathSet, EnvelopePaths.ComposeSetupTimelineSidecarPath(envId));
            var sidecarTask = ReadOrNull(source, sidecarPath);
            var read = await PlayfieldDefinitionReader.ReadAsync(
                defPath,
                envId,
                () => ReadOrNull(source, defPath),
                source.ReadLastKnownGood
            );
            var definitionText = read.Json;
            // The definition reader reports whether the row was missing or the read failed, and
            // the whole read result goes with the exception so callers can tell the two apart.
            if (definitionText is null)
            {
                throw new BundleAssemblyException(
                    read.DefRowMissing
                        ? $"playfield '{playfieldName}' definition not found"
                        : $"failed to read playfield definition '{envId}'",
                    envId,
                    read
                );
            }
            // JsonNode.Parse throws JsonException on malformed text. That exception propagates
            // unwrapped, unlike the non-object case, which becomes a BundleAssemblyException.
            if (JsonNode.Parse(definitionText) is not JsonObject definition)
            {
                throw new BundleAssemblyException(
                    $"playfield definition '{envId}' is not a JSON object",
                    null,
                    null
                );
            }

            var sidecarText = await sidecarTask;
            var embeddedTimeline =
                definition["SetupTimelineJson"]?.GetValueKind() == JsonValueKind.String
                    ? definition["SetupTimelineJson"]!.GetValue<string>()
                    : null;
            // The sidecar wins over the embedded timeline, and whitespace-only text counts as
            // absent. When neither is usable, origin is None, but a whitespace-only embedded
            // string is still carried through as the timeline.
            var (setupTimeline, origin) = !string.IsNullOrWhiteSpace(sidecarText)
                ? (sidecarText, SetupTimelineOrigin.Sidecar)
                : !string.IsNullOrWhiteSpace(embeddedTimeline)
                    ? (embeddedTimeline, SetupTimelineOrigin.Embedded)
                    : (embeddedTimeline, SetupTimelineOrigin.None);
            if (setupTimeline is not null)
            {
                setupTimeline = SetupTimelineMigration.Apply(setupTimeline);
            }
            // A missing or non-numeric NumberOfPlayers becomes 1, and zero or negative values are
            // raised to 1. For example, 0 gives 1 and 4 stays 4. A fractional number would make
            // GetValue<int> throw.
            var numberOfPlayers = Math.Max(
                1,
                definition["NumberOfPlayers"]?.GetValueKind() == JsonValueKind.Number
                    ? definition["NumberOfPlayers"]!.GetValue<int>()
                    : 1
            );

            // Deck release envelopes are used only when there are no deck composer envelopes at
            // all, so the two kinds are never mixed.
            var deckEnvelopes = EnvelopesOfType(paths, EnvelopeType.DeckComposer);
            if (deckEnvelopes.Count == 0)
            {
                deckEnvelopes = EnvelopesOfType(paths, EnvelopeType.DeckRelease);
            }
            // As with the other components, each read is started before any is awaited. Decks
            // whose definition is missing are dropped later. Deck text is not checked to be an
            // object, unlike dice and boards.
            var deckReads = deckEnvelopes
                .Select(env => EnvelopePaths.ExtractEnvelopeId(env))
                .Select(id => (
                    Id: id,
                    Text: ReadOrNull(source, DefinitionFor(paths, id, DeckDefinitionSuffix))
                ))
                .ToList();
            var keywordManifestTask = ReadOrNull(
                source,
                paths.FirstOrDefault(p => p.EndsWith(KeywordManifestSuffix, StringComparison.OrdinalIgnoreCase))
            );
            var diceReads = EnvelopesOfType(paths, EnvelopeType.Dice)
                .Select(env => EnvelopePaths.ExtractEnvelopeId(env))
                .Select(id => (
                    Id: id,
                    Text: ReadOrNull(
                        source,
                        ExistingPath(pathSet, EnvelopePaths.ComposeDiceDefinitionPath(id))
                    )
                ))
                .ToList();
            var boardEnvelopes = paths.Where(p =>
                {
                    var type = EnvelopePaths.GetEnvelopeType(p);
                    return type is EnvelopeType.Playmat or EnvelopeType.Board;
                })
                .ToList();
            // The envelope type decides which definition path is composed for each board. A board
            // whose definition is not in the asset set gets a null read and is dropped later.
            var boardReads = boardEnvelopes
                .Select(env => (
                    Id: EnvelopePaths.ExtractEnvelopeId(env),
                    IsPlaymat: EnvelopePaths.GetEnvelopeType(env).GetValueOrDefault() == EnvelopeType.Playmat,
                    Preview: env,
                    Text: ReadOrNull(
                        source,
                        ExistingPath(
                            pathSet,
                            EnvelopePaths.GetEnvelopeType(env).GetValueOrDefault() == EnvelopeType.Playmat
                                ? EnvelopePaths.ComposePlaymatDefinitionPath(EnvelopePaths.ExtractEnvelopeId(env))
                                : EnvelopePaths.ComposeBoardDefinitionPath(EnvelopePaths.ExtractEnvelopeId(env))
                        )
                    )
                ))
                .ToList();

            var decks = new List<ProjectComponentJson>();
            foreach (var (id, deckRead) in deckReads)
            {
                if (await deckRead is { } text)
                {
                    decks.Add(new ProjectComponentJson(id, text));
                }
            }
            var keywordManifest = await keywordManifestTask;
            var dice = new List<ProjectComponentJson>();
            foreach (var (id, diceRead) in diceReads)
            {
                // Dice and boards whose text is empty, malformed or not a JSON object are silently
                // left out instead of failing the assembly.
                if (IsObject(await diceRead) is { } text)
                {
                    dice.Add(new ProjectComponentJson(id, text));
                }
            }
            var boards = new List<ProjectBoardJson>();
            foreach (var (id, isPlaymat, preview, boardRead) in boardReads)
            {
                if (IsObject(await boardRead) is { } text)
                {
                    boards.Add(new ProjectBoardJson(id, isPlaymat, preview, text));
                }
            }
            var name = CardNameOf(definition);
            var folderName = await ReadWithin(cardNameTask, FolderNameTimeout);
            // A folder name that only repeats the envelope id, ignoring case and surrounding
            // spaces, is treated as no title. The display name then falls back to the CardName and
            // then to the project label.
            var title =
                string.Equals(folderName?.Trim(), envId, StringComparison.OrdinalIgnoreCase)
                ? null
                : folderName;
            return new AssembledProject
            {
                PlayfieldEnvelopeId = envId,
                PlayfieldDefaulted = defaulted,
                DefinitionRead = read,
                DefinitionPath = defPath,
                DefinitionJson = definitionText,
                SidecarPath = sidecarPath,
                SetupTimelineJson = setupTimeline,
                TimelineOrigin = origin,
                NumberOfPlayers = numberOfPlayers,
                Seats = PlayfieldSeats.Designed(numberOfPlayers, setupTimeline),
                HintsAllowed = HintsEnabled(setupTimeline),
                Game =
                    !string.IsNullOrEmpty(playfieldName) ? playfieldName
                    : !string.IsNullOrEmpty(name) ? name!
                    : projectLabel,
                PlayfieldDisplayName =
                    !string.IsNullOrWhiteSpace(title) ? title!
                    : !string.IsNullOrWhiteSpace(name) ? name!
                    : projectLabel,
                Decks = decks,
                KeywordManifestJson = keywordManifest,
                Dice = dice,
                Boards = boards,
            };
        }

        /// <summary>
        /// The envelopes of one type among a source's asset paths.
        /// </summary>
        private static List<string> EnvelopesOfType(IReadOnlyList<string> paths, EnvelopeType type) =>
            paths.Where(p => EnvelopePaths.GetEnvelopeType(p) == type).ToList();

        /// <summary>
        /// The path when the source holds it, otherwise null.
        /// </summary>
        private static string? ExistingPath(HashSet<string> pathSet, string? path) =>
            path is not null && pathSet.Contains(path) ? path : null;

        /// <summary>
        /// Read a path's text, or null without a read when there is no path.
        /// </summary>
        private static Task<string?> ReadOrNull(IProjectAssetSource source, string? path) =>
            path is not null ? source.ReadTextAsync(path) : Task.FromResult<string?>(null);

        /// <summary>
        /// Hints stay allowed unless the setup timeline explicitly sets HintsEnabled to false.
        /// </summary>
        private static bool HintsEnabled(string? timeline)
        {
            if (string.IsNullOrWhiteSpace(timeline))
            {
                return true;
            }
            try
            {
                // Only an explicit JSON false disables hints. A missing key, any other value, a
                // non-object root or unparsable text all leave hints allowed.
                return JsonNode.Parse(timeline) is not JsonObject root
                    || root["HintsEnabled"]?.GetValueKind() != JsonValueKind.False;
            }
            catch (JsonException)
            {
                return true;
            }
        }

        /// <summary>
        /// The read's result if it completes within the timeout; null on timeout or failure.
        /// </summary>
        private static async Task<string?> ReadWithin(Task<string?> read, TimeSpan timeout)
        {
            // On timeout the read is abandoned, not cancelled. It keeps running, and any later
            // fault goes unobserved.
            if (await Task.WhenAny(read, Task.Delay(timeout)) != read)
            {
                return null;
            }
            try
            {
                return await read;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The json itself when it parses to a JSON object, otherwise null.
        /// </summary>
        private static string? IsObject(string? json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return JsonNode.Parse(json) is JsonObject ? json : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Pick the playfield to assemble: the first one when there is only one or no name is given (flagged as defaulted when others existed), otherwise the first whose display name, envelope id or CardName matches the name.
        /// </summary>
        private static async Task<(string EnvId, string? DefPath, bool Defaulted)> SelectPlayfieldAsync(
            IProjectAssetSource source,
            List<string> playfields,
            string? name,
            Func<string, string, string?> defFor
        )
        {
            // With a single playfield the name is ignored entirely, and Defaulted stays false
            // because there was nothing else to choose. With several playfields and no name, the
            // first one is taken and flagged as defaulted.
            if (playfields.Count == 1 || string.IsNullOrEmpty(name))
            {
                var firstId = EnvelopePaths.ExtractEnvelopeId(playfields[0]);
                return (firstId, defFor(firstId, DefinitionSuffix), playfields.Count > 1);
            }
            // Matching runs in three passes, display name, then envelope id, then CardName, so an
            // earlier kind of match always wins over a later one even when a later playfield
            // matches more closely. Only the CardName pass reads definitions.
            foreach (var playfield in playfields)
            {
                if (string.Equals(await source.DisplayNameAsync(playfield), name, StringComparison.OrdinalIgnoreCase))
                {
                    var id = EnvelopePaths.ExtractEnvelopeId(playfield);
                    return (id, defFor(id, DefinitionSuffix), false);
                }
            }
            foreach (var playfield in playfields)
            {
                var id = EnvelopePaths.ExtractEnvelopeId(playfield);
                if (string.Equals(id, name, StringComparison.OrdinalIgnoreCase))
                {
                    return (id, defFor(id, DefinitionSuffix), false);
                }
            }
            foreach (var playfield in playfields)
            {
                var id = EnvelopePaths.ExtractEnvelopeId(playfield);
                var defPath = defFor(id, DefinitionSuffix);
                if (defPath is null)
                {
                    continue;
                }
                var text = await source.ReadTextAsync(defPath);
                // A definition that is present but not a valid JSON object is skipped like a
                // missing definition.
                if (IsObject(text) is { } objectText
                    && string.Equals(CardNameOf(JsonNode.Parse(objectText)), name, StringComparison.OrdinalIgnoreCase))
                {
                    return (id, defPath, false);
                }
            }
            // No playfield matched, so the requested name is passed on as the envelope id with no
            // definition path; the definition reader then decides whether the row is missing, and
            // the failure message names the playfield.
            return (name, null, false);
        }

        /// <summary>
        /// Bound on the Content Folder name read; past it the display name falls back to the CardName.
        /// </summary>
        private static readonly TimeSpan FolderNameTimeout = TimeSpan.FromSeconds(2);
    }
}
