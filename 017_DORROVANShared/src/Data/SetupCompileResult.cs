/*
 * Holds what SetupCompiler.Compile takes in and hands back. The options carry a project's boards,
 * decks, keywords, dice and plugin info. The result lists addressed components, decks of card
 * copies, plugin sources and diagnostics. Components keep their settings in an ordered
 * string-to-string property map, which WireFeltRules and LiveBuiltinPluginOverlay read and extend
 * after compiling.
 */
namespace DORROVAN.Shared.Data;

/// <summary>
/// Four-part component address; the compiler fills it from its own Ct, Site, Group and Seq fields.
/// </summary>
public sealed record CompiledAddress(int ComponentType, int SiteIndex, int GroupIndex, int SequenceIndex);

public sealed class CompiledComponent
{
    public required string ComponentId { get; init; }
    public required string ComponentType { get; init; }
    public required string ComponentSubType { get; init; }
    public required CompiledAddress Address { get; init; }
    public required System.Collections.Generic.OrderedDictionary<string, string> Properties { get; init; }
    /// <summary>
    /// In compiled output -1 means no limit, as produced by CapacityFor and the holder, hand, box
    /// and table pads.
    /// </summary>
    public required int Capacity { get; init; }
}

public sealed record SetupCompileOptions(
    bool EnableFreeformTable,
    System.Collections.Generic.IReadOnlyDictionary<string, PlaymatDefinition> Boards = null,
    System.Collections.Generic.IReadOnlyList<DORROVAN.Shared.Models.DeckDefinition> Decks = null,
    KeywordManifest Keywords = null,
    System.Collections.Generic.IReadOnlyDictionary<string, DiceDefinition> Dice = null,
    string Game = null,
    System.Collections.Generic.IReadOnlyDictionary<string, PluginInfoEntry> PluginInfo = null);

/// <summary>One authored (or synthesized dice/meeple) deck, ready for the engine's DeckInfo.</summary>
public sealed class CompiledDeck
{
    public required string DeckGuid { get; init; }
    public required string DeckName { get; init; }
    public required int DeckIndex { get; init; }
    public required int SequenceIndex { get; init; }
    public required IReadOnlyList<CompiledCard> Cards { get; init; }
}

/// <summary>One card copy: its guid, display name and attribute JSON.</summary>
public sealed record CompiledCard(string CardGuid, string DisplayName, string OtherAttributes);

/// <summary>A rule plugin the project carries: its name and its source files (file name to text).</summary>
public sealed record CompiledPluginSpec(string Name, System.Collections.Generic.IReadOnlyDictionary<string, string> SourceFiles);

/// <summary>
/// Diagnostics are warnings that did not stop the compile; hard failures throw
/// SetupCompileException instead.
/// </summary>
public sealed class SetupCompileResult
{
    public required string Game { get; init; }
    public required IReadOnlyList<CompiledComponent> Components { get; init; }
    public required IReadOnlyList<CompiledDeck> Decks { get; init; }
    public required IReadOnlyList<CompiledPluginSpec> Plugins { get; init; }
    public required IReadOnlyList<string> Diagnostics { get; init; }
}

public sealed class SetupCompileException : Exception
{
    public SetupCompileException(string message) : base(message) { }
}
