using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Element representing a deck of cards with encoded information
    /// </summary>
    [Serializable]
    public class DeckElementData : ImageElementData, IPluginConfigurable
    {
        /// <summary>Source of the deck for this block. Standard uses a bundled preset; Custom uses an envelope in the catalog.</summary>
        public DeckSourceKind DeckSourceKind;

        /// <summary>Per-card sequence index within the deck.</summary>
        public int SequenceIndex = 0;

        /// <summary>
        /// Catalog UID of the deck release used as the visual source.
        /// </summary>
        public string DeckReleaseCatalogUid = "";

        /// <summary>
        /// Path to deck release envelope file referenced by this deck element.
        /// </summary>
        public string DeckReleaseEnvelopePath = "";

        /// <summary>
        /// Optional display name for editor use.
        /// </summary>
        public string DeckDisplayName = "";

        /// <summary>
        /// Catalog UID of the deck definition used for encoding.
        /// </summary>
        public string DeckDefinitionCatalogUid = "";

        /// <summary>
        /// Path to deck definition envelope file referenced by this deck element.
        /// </summary>
        public string DeckDefinitionEnvelopePath = "";

        /// <summary>Indicates whether this element has a deck release envelope reference.</summary>
        [JsonIgnore]
        public bool HasDeckReleaseReference => !string.IsNullOrEmpty(DeckReleaseEnvelopePath);

        /// <summary>Indicates whether this element has a deck definition envelope reference.</summary>
        [JsonIgnore]
        public bool HasDeckDefinitionReference => !string.IsNullOrEmpty(DeckDefinitionEnvelopePath);

        // Enabled plugins selected on this deck instance.
        public List<PluginReference> EnabledPlugins = new List<PluginReference>();

        /// <summary>Plugin configuration entries, one per plugin.</summary>
        public List<PluginConfigEntry> PluginConfigs = new List<PluginConfigEntry>();

        /// <summary>Standard deck preset.</summary>
        public StandardDeckKind StandardDeckKind = StandardDeckKind.Deck52;

        /// <summary>
        /// Deck blocks always report plugin support; the enabled list lives in EnabledPlugins.
        /// </summary>
        public override bool SupportsPlugins => true;

        /// <summary>
        /// Returns the live list, so callers that modify it change this element.
        /// </summary>
        public override List<PluginReference> GetEnabledPlugins()
        {
            return EnabledPlugins;
        }

        public override void SetEnabledPlugins(List<PluginReference> plugins)
        {
            // Null is replaced by an empty list so callers never see a null plugin list.
            EnabledPlugins = plugins ?? new List<PluginReference>();
        }

        public List<PluginConfigEntry> GetPluginConfigs() => PluginConfigs;

        public void SetPluginConfigs(List<PluginConfigEntry> configs)
        {
            PluginConfigs = configs ?? new List<PluginConfigEntry>();
        }

        /// <summary>
        /// Returns the first entry whose PluginName matches; later duplicates are never reached.
        /// Null or empty names return null.
        /// </summary>
        public PluginConfigEntry GetPluginConfig(string pluginName)
        {
            if (string.IsNullOrEmpty(pluginName) || PluginConfigs == null) return null;
            for (int i = 0; i < PluginConfigs.Count; i++)
                if (PluginConfigs[i].PluginName == pluginName) return PluginConfigs[i];
            return null;
        }

        /// <summary>
        /// Each value arrives as JSON text and is deserialized to the field type. String fields map
        /// a JSON null to "" so the Has*Reference checks stay consistent.
        /// </summary>
        public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            switch (propertyName)
            {
                case nameof(DeckSourceKind):
                    DeckSourceKind = JsonConvert.DeserializeObject<DeckSourceKind>(valueJson, jsonSettings);
                    return true;
                case nameof(StandardDeckKind):
                    StandardDeckKind = JsonConvert.DeserializeObject<StandardDeckKind>(valueJson, jsonSettings);
                    return true;
                case nameof(DeckReleaseCatalogUid):
                    DeckReleaseCatalogUid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DeckReleaseEnvelopePath):
                    DeckReleaseEnvelopePath = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DeckDisplayName):
                    DeckDisplayName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DeckDefinitionCatalogUid):
                    DeckDefinitionCatalogUid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DeckDefinitionEnvelopePath):
                    DeckDefinitionEnvelopePath = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(SequenceIndex):
                    SequenceIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;
                // Unknown names go to the base class, which decides whether the property is
                // handled.
                default:
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }

        /// <summary>
        /// Defaults to a 63x88 mm poker-size footprint rather than the base size.
        /// </summary>
        public DeckElementData()
        {
            BlockType = BlockType.Deck;

            Width = LengthValue.FromMillimeters(63f);
            Height = LengthValue.FromMillimeters(88f);
            EnabledPlugins = new List<PluginReference>();
        }

        /// <summary>
        /// The base receives 20x20, which is then replaced by 63x88 mm.
        /// </summary>
        public DeckElementData(string name) : base(name, 20f, 20f)
        {
            BlockType = BlockType.Deck;

            Width = LengthValue.FromMillimeters(63f);
            Height = LengthValue.FromMillimeters(88f);
            EnabledPlugins = new List<PluginReference>();
        }
    }
}
