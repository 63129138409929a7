using Newtonsoft.Json;
using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Element referencing a dice definition and dice release.
    /// </summary>
    [Serializable]
    public class DiceElementData : ImageElementData
    {
        /// <summary>Catalog UID of the dice release used as the visual source (designer reference).</summary>
        public string DiceReleaseCatalogUid = "";

        /// <summary>Path to the dice release envelope referenced by this block.</summary>
        public string DiceReleaseEnvelopePath = "";

        /// <summary>Catalog UID of the dice definition referenced by this block.</summary>
        public string DiceDefinitionCatalogUid = "";

        /// <summary>Path to the dice definition envelope referenced by this block.</summary>
        public string DiceDefinitionEnvelopePath = "";

        /// <summary>Optional display name (editor).</summary>
        public string DiceDisplayName = "";

        [JsonIgnore]
        public bool HasDiceReleaseReference => !string.IsNullOrEmpty(DiceReleaseEnvelopePath);

        [JsonIgnore]
        public bool HasDiceDefinitionReference => !string.IsNullOrEmpty(DiceDefinitionEnvelopePath);

        /// <summary>
        /// String fields map a JSON null to "", so the Has*Reference checks read empty rather than
        /// null.
        /// </summary>
        public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            switch (propertyName)
            {
                case nameof(DiceReleaseCatalogUid):
                    DiceReleaseCatalogUid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DiceReleaseEnvelopePath):
                    DiceReleaseEnvelopePath = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DiceDefinitionCatalogUid):
                    DiceDefinitionCatalogUid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DiceDefinitionEnvelopePath):
                    DiceDefinitionEnvelopePath = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case nameof(DiceDisplayName):
                    DiceDisplayName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                default:
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }

        /// <summary>
        /// Dice blocks default to a 16x16 mm footprint.
        /// </summary>
        public DiceElementData()
        {
            BlockType = BlockType.Dice;
            Width = LengthValue.FromMillimeters(16f);
            Height = LengthValue.FromMillimeters(16f);
        }

        /// <summary>
        /// The base receives 20x20, which is then replaced by 16x16 mm.
        /// </summary>
        public DiceElementData(string name) : base(name, 20f, 20f)
        {
            BlockType = BlockType.Dice;
            Width = LengthValue.FromMillimeters(16f);
            Height = LengthValue.FromMillimeters(16f);
        }
    }
}
