using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Serialization;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>Where the playfield's setup timeline came from.</summary>
    public enum SetupTimelineOrigin
    {
        /// <summary>Neither a sidecar nor a string in the definition: the timeline text is null.</summary>
        None,
        /// <summary>The definition's own <c>SetupTimelineJson</c> string.</summary>
        Embedded,
        /// <summary>The <c>playfields/&lt;id&gt;.setup-timeline.json</c> sidecar, which wins.</summary>
        Sidecar,
    }

    /// <summary>
    /// One project component: its collection id plus the json text it stores inline.
    /// </summary>
    public sealed record ProjectComponentJson(string EnvelopeId, string Json);

    /// <summary>
    /// One board, <c>Regular</c> flagging the regular-slot class there is no second copy of -
    /// the flatten gives regular boards their own file under the scenario-envelope-defs
    /// convention (so they can be grid-placed like any other scenario; see
    /// <see cref="MapsCollectionExport"/>) named by <c>EnvelopePath</c>, while non-regular
    /// boards stay inline in the compile options (their game UI is the empty game menu -
    /// a project currency, by the editor's directory tagging).
    /// </summary>
    public sealed record ProjectBoardJson(string EnvelopeId, bool Regular, string EnvelopePath, string Json);

    /// <summary>
    /// A project flattened to what one compile needs: the playfield's definition content
    /// (already resolved device-row-else-envelope-def via the callbacks it was assembled
    /// with), its timeline and seat count (the playfield's own setup-VM handoff), every
    /// component it references and the project's default module visibility.
    /// </summary>
    public sealed class AssembledProject
    {
        /// <summary>The id the .bglproject referenced the playfield (or slot/field) by.</summary>
        public required string PlayfieldEnvelopeId { get; init; }

        /// <summary>The reference was blank and the project's own id bound in its place
        /// (the launcher's no-playfield-yet banner for a freshly created project). The main
        /// client's starting playfield in editor builds is one more.</summary>
        public required bool PlayfieldDefaulted { get; init; }

        /// <summary>How the definition content was resolved - the device's row or the project's
        /// own envelope-def fallback.</summary>
        public required PlayfieldDefinitionRead DefinitionRead { get; init; }

        /// <summary>The resolved definition's store path.</summary>
        public required string DefinitionPath { get; init; }

        /// <summary>The resolved definition json - the file a developer compile reads from the
        /// envelope-def store; an author-device compile parses it in place.</summary>
        public required string DefinitionJson { get; init; }

        /// <summary>The sidecar file the parser resolves for this playfield (maps-*.json next to a
        /// parsed install, or a project's legacy board-def file); a regular-board list a sidecar
        /// supplies outranks the project boards below.</summary>
        public required string SidecarPath { get; init; }

        public required string SetupTimelineJson { get; init; }
        public required SetupTimelineOrigin TimelineOrigin { get; init; }

        /// <summary>NumberOfPlayers from the project's playfields collection.</summary>
        public required int NumberOfPlayers { get; init; }

        /// <summary>The seat count actually built for (PlayfieldSeats.Designed).</summary>
        public required int Seats { get; init; }

        public required string Game { get; init; }
        public required string PlayfieldDisplayName { get; init; }
        public required IReadOnlyList<ProjectComponentJson> Decks { get; init; }
        public required string KeywordManifestJson { get; init; }
        public required IReadOnlyList<ProjectComponentJson> Dice { get; init; }
        public required IReadOnlyList<ProjectBoardJson> Boards { get; init; }

        /// <summary>The project's default module visibility, as the launchers use it.</summary>
        public bool HintsAllowed { get; init; } = true;

        /// <summary>
        /// Turn the flattened project into the compile-options bag the developer compile reads: the
        /// "the compile options" property, built where the project already
        /// flattens so GameCode/Playfields/PlayerBoards/Decks/Keywords/DiceTypesUsed everywhere else
        /// falls back to the free defaults. Premium overrides (desktop SupportedFeatures saying
        /// so) still gate premium keywords. EnvelopeId = the playfield envelope id, StorePath = the
        /// brought db's open store path, Regular boards become objectDefs-style StartingBoards -
        /// except a scenario board (the scenarios collection's regular boards ride the Boards
        /// list but play as themselves, their own autogenerated scenarios, their own enlargements)
        /// - while every board, scenario ones included, streams keyed FreeDoTableSelectionWorkflow
        /// Playmats the device's FreeDoTableSelectionWorkflow lazy load resolves and caches.
        /// </summary>
        public SetupCompileOptions CompileOptions()
        {
            // A definition that parses to an array or scalar is rejected here, before any
            // component is deserialized; malformed json throws the parser's own exception instead.
            var root = JsonNode.Parse(DefinitionJson) as JsonObject
                ?? throw new BundleAssemblyException("playfield definition '" + PlayfieldEnvelopeId + "' is not a JSON object");

            // Ordinal keys: ids differing only in case are separate playmats.
            var playmats = new Dictionary<string, PlaymatDefinition>(StringComparer.Ordinal);
            // Only regular boards become playmats; a repeated EnvelopeId overwrites silently, last
            // one wins.
            foreach (var board in Boards.Where(b => b.Regular))
                playmats[board.EnvelopeId] = Deserialize<PlaymatDefinition>(board.Json, JsonNetSettings.Default, "board '" + board.EnvelopeId + "'");

            // Same last-wins rule as playmats for dice sharing an id.
            var dice = new Dictionary<string, DiceDefinition>(StringComparer.Ordinal);
            foreach (var die in Dice)
                dice[die.EnvelopeId] = Deserialize<DiceDefinition>(die.Json, JsonNetSettings.Default, "dice '" + die.EnvelopeId + "'");

            // EnableFreeformTable rides the playfield definition (free play is the playfield's
            // fit); absent defaults on, only an explicit false turns it off.
            var freeformNode = root["EnableFreeformTable"];
            // Any value other than a JSON false, including null, strings or 0, leaves freeform on.
            bool freeform = freeformNode == null || freeformNode.GetValueKind() != JsonValueKind.False;

            // Decks, keywords and PluginInfo deserialize in this call, so a bad deck throws only
            // after boards and dice have already been read.
            return new SetupCompileOptions(
                freeform,
                playmats,
                Decks.Select(d => Deserialize<DeckDefinition>(d.Json, JsonNetSettings.Default, "deck '" + d.EnvelopeId + "'")).ToList(),
                KeywordManifestJson == null ? null : Deserialize<KeywordManifest>(KeywordManifestJson, DORROVAN.Shared.Data.KeywordManifestJson.DeserializeSettings, "the keyword manifest"),
                dice,
                Game,
                root["PluginInfo"] is JsonObject info ? Deserialize<Dictionary<string, PluginInfoEntry>>(info.ToJsonString(), JsonNetSettings.Default, "PluginInfo") : null);
        }

        /// <summary>
        /// Turns a json "null" (or empty input) into a named failure, e.g. "deck 'x' reads as
        /// null", instead of handing null to the compile options.
        /// </summary>
        internal static T Deserialize<T>(string json, JsonSerializerSettings settings, string what)
        {
            var value = JsonConvert.DeserializeObject<T>(json, settings);
            if (value == null) throw new BundleAssemblyException(what + " reads as null");
            return value;
        }
    }

    /// <summary>
    /// Thrown when a project can't be flattened into an <see cref="AssembledProject"/> the compile
    /// needs. The hard guards of a project are enforced as these failures - the flatten runs before
    /// the compile, so a fatal project can't emit a single buildable byte.
    /// </summary>
    public sealed class BundleAssemblyException : Exception
    {
        public BundleAssemblyException(string message, string playfieldEnvelopeId = null, PlayfieldDefinitionRead? definitionRead = null) : base(message)
        {
            PlayfieldEnvelopeId = playfieldEnvelopeId;
            DefinitionRead = definitionRead;
        }

        /// <summary>The playfield the failure is about, when there is one (thrown callbacks don't carry it).</summary>
        public string PlayfieldEnvelopeId { get; }

        /// <summary>How the playfield's definition content was resolved before the failure - the
        /// device's row, the envelope-def fallback the project's callback fell through to, and the
        /// unreadable fallback file's name and error. Null when the throw came from one of the
        /// callbacks themselves (no read happened), e.g. a project without its named definition.</summary>
        public PlayfieldDefinitionRead? DefinitionRead { get; }
    }
}
