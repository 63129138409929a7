using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;
using lanrovel.shared.PluginsMgr;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Converts compile output into the engine's runtime types; each call builds new lists and
/// dictionaries.
/// </summary>
public static class CompiledWorld
{
    /// <summary>
    /// Converts a portable <see cref="CompiledComponent"/> into the engine's
    /// runtime <see cref="DorrovanComponentInfo"/>.
    /// </summary>
    public static DorrovanComponentInfo ToEngine(CompiledComponent c) => new(
        c.ComponentId,
        c.ComponentType,
        c.ComponentSubType,
        new ContainerAddress(c.Address.ComponentType, c.Address.SiteIndex, c.Address.GroupIndex, c.Address.SequenceIndex),
        new Dictionary<string, string>(c.Properties),
        c.Capacity == 0 ? -1 : c.Capacity);

    /// <summary>
    /// Converts a portable <see cref="CompiledDeck"/> into the engine's runtime
    /// <see cref="DeckInfo"/>.
    /// </summary>
    public static DeckInfo ToEngine(CompiledDeck d) => new()
    {
        DeckGuid = d.DeckGuid,
        DeckName = d.DeckName,
        DeckIndex = d.DeckIndex,
        SequenceIndex = d.SequenceIndex,
        Cards = d.Cards.Select(c => new CardInfo
        {
            CardGuid = c.CardGuid,
            DisplayName = c.DisplayName,
            OtherAttributes = c.OtherAttributes
        }).ToList()
    };

    /// <summary>
    /// Splits a compile result into the engine's (components, decks) lists.
    /// </summary>
    public static (List<DorrovanComponentInfo> Components, List<DeckInfo> Decks) ToEngine(this SetupCompileResult world) =>
        (world.Components.Select(ToEngine).ToList(),
         world.Decks.Select(ToEngine).ToList());

    /// <summary>
    /// Projects the compiled plugins into <see cref="PluginResource"/> entries built from
    /// their non-blank source files. Plugins left with no source files are omitted.
    /// </summary>
    public static List<PluginResource> ToPluginResources(IEnumerable<CompiledPluginSpec> plugins) =>
        plugins
            .Select(p => new PluginResource(
                p.Name,
                PluginConfig.Empty,
                p.SourceFiles
                    .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                    .Select(f => new FileTextContent(f.Key, f.Value))
                    .ToList()))
            .Where(r => r.SourceFiles.Count > 0)
            .ToList();
}
