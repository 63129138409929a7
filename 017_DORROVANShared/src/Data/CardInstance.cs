using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Serialization.Converters;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Snapshot of the attribute value set from a DeckTemplateEntry at card instance creation time.
    /// Captures the complete list of available choices for a given attribute together with
    /// which values are enabled.
    /// </summary>
    [System.Serializable]
    public class AttributeValueSetSnapshot
    {
        /// <summary>The attribute name this set applies to.</summary>
        public string Attribute = string.Empty;

        /// <summary>Input kind.</summary>
        public ValueKind Kind;

        /// <summary>Raw input text as entered by designer.</summary>
        public string RawInput = string.Empty;

        /// <summary>Parsed into individual values.</summary>
        public List<string> Values = new List<string>();

        /// <summary>True/false per value — whether this value is enabled.</summary>
        public List<bool> EnabledStates = new List<bool>();

        /// <summary>
        /// Snapshot from a DeckTemplateEntry's AttributeValueSet.
        /// Returns null if source is null.
        /// </summary>
        public static AttributeValueSetSnapshot CreateFrom(DORROVAN.Shared.Models.AttributeValueSet source)
        {
            // A null source gives null, which CreateFromCardDefinitionAndTemplate skips.
            if (source == null) return null;

            // Text is used when Kind is null or empty.
            var kind = ValueKind.Text;
            if (!string.IsNullOrEmpty(source.Kind))
            {
                // TryParse is case-sensitive here and also accepts numeric text. On failure it
                // sets kind to default(ValueKind), not Text. The return value is ignored.
                System.Enum.TryParse<ValueKind>(source.Kind, out kind);
            }

            // The lists are copied, so later edits to the source do not change the snapshot.
            // Attribute and RawInput pass through as they are, including null.
            return new AttributeValueSetSnapshot
            {
                Attribute = source.Attribute,
                Kind = kind,
                RawInput = source.RawInput,
                Values = source.Values != null ? new List<string>(source.Values) : new List<string>(),
                EnabledStates = source.EnabledStates != null ? new List<bool>(source.EnabledStates) : new List<bool>()
            };
        }

        /// <summary>
        /// Get all values that are enabled.
        /// </summary>
        public List<string> GetEnabledValues()
        {
            var result = new List<string>();
            if (Values == null || EnabledStates == null) return result;

            // Values and states are paired by index, and the shorter list bounds the loop. For
            // example, three values with states [true, false] return only the first value.
            for (int i = 0; i < Values.Count && i < EnabledStates.Count; i++)
            {
                if (EnabledStates[i])
                    result.Add(Values[i]);
            }
            return result;
        }
    }

    /// <summary>
    /// One element-level value entry participating in a keyword value-set's binding.
    /// </summary>
    [System.Serializable]
    public class CardValueEntry
    {
        /// <summary>Binding ID linking this value to a specific slot.</summary>
        [JsonProperty("BindingId")]
        public string BindingId = string.Empty;

        /// <summary>Keyword id.</summary>
        [JsonProperty("KeywordId")]
        public string KeywordId = string.Empty;

        /// <summary>Id of the keyword value-set.</summary>
        [JsonProperty("KeywordValueId")]
        public string KeywordValueId = string.Empty;

        /// <summary>Raw value.</summary>
        [JsonProperty("Raw")]
        public string Raw = string.Empty;

        /// <summary>
        /// Short human-readable display label (e.g. "70mm").
        /// </summary>
        [JsonProperty("Label")]
        public string Label = string.Empty;

        /// <summary>
        /// Newtonsoft.Json uses this parameterless constructor when reading.
        /// </summary>
        public CardValueEntry() { }

        public CardValueEntry(
            string bindingId,
            string keywordId,
            string keywordValueId,
            string raw,
            string label)
        {
            this.BindingId = bindingId ?? string.Empty;
            this.KeywordId = keywordId ?? string.Empty;
            this.KeywordValueId = keywordValueId ?? string.Empty;
            this.Raw = raw ?? string.Empty;
            // A null label falls back to the raw value, then to an empty string.
            this.Label = label ?? raw ?? string.Empty;
        }

        public override string ToString()
        {
            return $"CardValueEntry({BindingId}: {Raw}, label={Label})";
        }
    }

    /// <summary>
    /// Represents a specific card instance with all its specific data
    /// This is what gets serialized and saved to JSON for individual cards
    /// </summary>
    [System.Serializable]
    public class CardInstance
    {
        public string CreationInfo = string.Empty;
        public string CardGuid = string.Empty;

        /// <summary>
        /// The position of this card in the overall deck (1,2,3,etc.)
        /// </summary>
        public int CardNumber;

        /// <summary>
        /// Display name of the card (e.g., "Colt 1911", "Damage Amplifier")
        /// </summary>
        public string CardName = string.Empty;

        /// <summary>
        /// File path to the front face card asset
        /// </summary>
        public string FrontImagePath = string.Empty;

        /// <summary>
        /// File path to the back face card asset
        /// </summary>
        public string BackImagePath = string.Empty;

        /// <summary>
        /// Template envelope id of the template this card was created from.
        /// </summary>
        public string SourceTemplateEnvelopeId = string.Empty;

        /// <summary>
        /// Template name of the template this card was created from.
        /// </summary>
        public string SourceTemplateName = string.Empty;

        /// <summary>
        /// Current values this card contributes for each keyword value-set participating in a binding.
        /// </summary>
        public List<CardValueEntry> CurrentCardValues = new List<CardValueEntry>();

        /// <summary>Dictionary keyed by BindingId for quick lookup. Not serialized.</summary>
        [JsonIgnore]
        public Dictionary<string, CardValueEntry> CardValuesByBinding = new Dictionary<string, CardValueEntry>();

        /// <summary>
        /// Copy of AttributeValueSet objects from the source DeckTemplateEntry, preserved at card
        /// instance creation time.
        /// </summary>
        public List<AttributeValueSetSnapshot> AttributeValueSets = new List<AttributeValueSetSnapshot>();

        /// <summary>
        /// Serializable key-value pairs for current attribute values.
        /// </summary>
        public List<AttributeKeyValue> CurrentAttributeValuesList = new List<AttributeKeyValue>();

        /// <summary>
        /// Dictionary for runtime lookups, populated from CurrentAttributeValuesList.
        /// Key: attribute name (e.g., "Power", "Class")
        /// Value: attribute value (e.g., "2", "Weapon")
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> CurrentAttributeValues = new Dictionary<string, string>();

        /// <summary>
        /// Populate CardValuesByBinding from CurrentCardValues list after deserialization.
        /// </summary>
        public void PopulateCardValuesDictionary()
        {
            // The dictionary is rebuilt from scratch on each call. Null entries and empty
            // BindingIds are skipped, and a repeated BindingId keeps the last entry.
            CardValuesByBinding = new Dictionary<string, CardValueEntry>();
            if (CurrentCardValues != null)
            {
                foreach (var cv in CurrentCardValues)
                {
                    if (cv != null && !string.IsNullOrEmpty(cv.BindingId))
                    {
                        CardValuesByBinding[cv.BindingId] = cv;
                    }
                }
            }
        }

        public string Description = string.Empty;

        /// <summary>
        /// Unix timestamp (seconds) when this card instance was created
        /// </summary>
        public long CreatedAt;

        /// <summary>
        /// Unix timestamp (seconds) of the last modification to this instance
        /// </summary>
        public long ModifiedAt;

        // ---------------------------------------------------------------
        // Embedded CardDefinition
        // ---------------------------------------------------------------

        // The CardDefinition is stored as a JSON string in m_CardDefinitionJson and
        // parsed lazily on first access to the CardDefinition property.

        /// <summary>Cached deserialized CardDefinition. Not serialized directly — use the CardDefinition property.</summary>
        [JsonIgnore]
        private CardDefinition m_CardDefinition;

        /// <summary>
        /// Serialized JSON string of the CardDefinition.
        /// </summary>
        [JsonProperty("m_CardDefinitionJson")]
        private string m_CardDefinitionJson;

        /// <summary>
        /// This is static, so one settings object serves every instance.
        /// </summary>
        private static JsonSerializerSettings s_cardDefJsonSettings;

        /// <summary>
        /// True if this instance has a CardDefinition stored as JSON.
        /// </summary>
        [JsonIgnore]
        public bool HasEmbeddedCardDefinition => !string.IsNullOrEmpty(m_CardDefinitionJson);

        /// <summary>
        /// The card definition embedded inline.
        /// Lazy-parsed from m_CardDefinitionJson on first access.
        /// When set, serializes to JSON and updates m_CardDefinitionJson.
        /// When null and no JSON is stored, returns null.
        /// </summary>
        [JsonIgnore]
        public CardDefinition CardDefinition
        {
            get
            {
                EnsureCardDefinitionRehydrated();
                return m_CardDefinition;
            }
            set
            {
                // The object is cached by reference and serialized only now. Later edits to it
                // show through the getter but reach m_CardDefinitionJson only when the property is
                // set again.
                m_CardDefinition = value;
                if (value != null)
                {
                    try
                    {
                        m_CardDefinitionJson = JsonConvert.SerializeObject(value, Formatting.None, CardDefinitionJsonSettings);
                    }
                    catch (Exception ex)
                    {
                        // After a failure the getter still returns the cached object. Nothing is
                        // stored, however, so HasEmbeddedCardDefinition is false and the
                        // definition is not saved.
                        DLogger.LogError(typeof(CardInstance), $"[CardInstance] Failed to serialize embedded CardDefinition: {ex.Message}");
                        m_CardDefinitionJson = null;
                    }
                }
                else
                {
                    m_CardDefinitionJson = null;
                }
            }
        }

        /// <summary>
        /// Set the rehydrated CardDefinition directly when the caller already has a parsed copy.
        /// </summary>
        public void SetRehydratedCardDefinition(CardDefinition cd)
        {
            // Only the cache is set and m_CardDefinitionJson is unchanged, so the saved form stays
            // the stored JSON. Passing null makes the next read reparse it.
            m_CardDefinition = cd;
        }

        /// <summary>
        /// Serialization settings for embedded CardDefinition.
        /// Created once and reused.
        /// </summary>
        [JsonIgnore]
        public static JsonSerializerSettings CardDefinitionJsonSettings
        {
            get
            {
                // The settings are built on first use. Assigning them replaces the settings for
                // every instance, for both writing and reading embedded definitions. Assigning
                // null makes the next read rebuild the default.
                if (s_cardDefJsonSettings == null)
                {
                    s_cardDefJsonSettings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Converters = new System.Collections.Generic.List<JsonConverter>
                        {
                            new CardElementDataConverter()
                        },
                    };
                }
                return s_cardDefJsonSettings;
            }
            set { s_cardDefJsonSettings = value; }
        }

        /// <summary>
        /// Populate the CurrentAttributeValues dictionary from the serialized List.
        /// Call this after deserialization to restore the runtime dictionary.
        /// </summary>
        public void PopulateDictionaryFromList()
        {
            // The dictionary is replaced. Entries with null or empty keys are skipped, a null
            // value becomes "", and a repeated key keeps the last value.
            CurrentAttributeValues = new Dictionary<string, string>();
            if (CurrentAttributeValuesList != null)
            {
                foreach (var kv in CurrentAttributeValuesList)
                {
                    if (!string.IsNullOrEmpty(kv.Key))
                    {
                        CurrentAttributeValues[kv.Key] = kv.Value ?? string.Empty;
                    }
                }
            }
            // This also rebuilds CardValuesByBinding, so one call restores both lookups after
            // loading.
            PopulateCardValuesDictionary();
        }

        /// <summary>
        /// Lazy-parse and cache the CardDefinition from the serialized JSON.
        /// </summary>
        public void EnsureCardDefinitionRehydrated()
        {
            // A cached object always wins, even if the stored JSON differs from it.
            if (m_CardDefinition != null)
                return;

            if (!string.IsNullOrEmpty(m_CardDefinitionJson))
            {
                try
                {
                    var cd = JsonConvert.DeserializeObject<CardDefinition>(
                        m_CardDefinitionJson,
                        CardDefinitionJsonSettings);
                    // If parsing fails or yields null, the cache stays empty, so every later read
                    // retries the parse and logs again.
                    if (cd != null)
                        m_CardDefinition = cd;
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(typeof(CardInstance), $"[CardInstance] Rehydration failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Get the semantic name for a specific attribute value from this card instance.
        /// </summary>
        /// <param name="attribute">The attribute name (e.g., "Power", "Class")</param>
        /// <param name="value">The attribute value (e.g., "2", "Weapon")</param>
        /// <returns>The semantic name, or null if there is no CardDefinition</returns>
        public string GetValueSemanticName(string attribute, string value)
        {
            return CardDefinition?.GetValueSemanticName(attribute, value);
        }

        /// <summary>
        /// Get all semantic names defined for this card instance.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ValueSemanticName> GetAllValueSemanticNames()
        {
            return CardDefinition?.GetAllValueSemanticNames()
                ?? System.Array.Empty<ValueSemanticName>();
        }

        /// <summary>
        /// Create a CardInstance from a CardDefinition and a DeckTemplateEntry.
        /// </summary>
        public static CardInstance CreateFromCardDefinitionAndTemplate(
            CardDefinition cardDef,
            DORROVAN.Shared.Models.DeckTemplateEntry templateEntry,
            int cardNumber,
            Dictionary<string, string> currentAttributeValues)
        {
            if (cardDef == null || templateEntry == null)
            {
                DLogger.LogError(typeof(CardInstance), "[CardInstance] Cannot create from null CardDefinition or DeckTemplateEntry");
                return null;
            }

            long unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var now = DateTimeOffset.UtcNow;
            System.Text.StringBuilder info = new System.Text.StringBuilder();
            // A "/" in a custom date format is the current culture's date separator, so this text
            // varies by culture.
            info.Append($"Created from '{templateEntry.TemplateName}' on {now:MM/dd/yyyy} @ {now:HH:mm:ss} UTC");
            if (currentAttributeValues != null && currentAttributeValues.Count > 0)
            {
                info.Append(" with attributes: ");
                bool first = true;
                foreach (var kvp in currentAttributeValues)
                {
                    if (!first) info.Append(", ");
                    first = false;
                    // Extract attribute name (before "|" if pipe format)
                    string attrName = kvp.Key;
                    // The name is cut at the first "|" only when "|" is not the first character.
                    // "Power|x" gives "Power", while "|x" is kept whole.
                    int pipeIdx = attrName.IndexOf('|');
                    if (pipeIdx > 0) attrName = attrName.Substring(0, pipeIdx);
                    // Extract value name (after last "/" without extension)
                    string valName = kvp.Value;
                    // This keeps the text after the last "/" and then drops everything from the
                    // last ".". "Art/Weapons/Sword.png" gives "Sword", and "v1.2" gives "v1".
                    if (valName.Contains("/")) valName = valName.Substring(valName.LastIndexOf('/') + 1);
                    if (valName.Contains(".")) valName = valName.Substring(0, valName.LastIndexOf('.'));
                    info.Append($"{attrName}={valName}");
                }
            }

            // CardGuid uses the "N" form, 32 hex digits with no hyphens, unlike ElementId. Setting
            // CardDefinition in this initializer serializes cardDef immediately.
            var instance = new CardInstance
            {
                CreationInfo = info.ToString(),
                CardGuid = Guid.NewGuid().ToString("N"),
                CardName = cardDef.CardName,
                CardNumber = cardNumber,
                SourceTemplateEnvelopeId = cardDef.TemplateEnvelopeId,
                SourceTemplateName = templateEntry.TemplateName,
                AttributeValueSets = new List<AttributeValueSetSnapshot>(),
                CurrentAttributeValuesList = new List<AttributeKeyValue>(),
                CurrentAttributeValues = new Dictionary<string, string>(),
                CreatedAt = unixTime,
                ModifiedAt = unixTime,
                Description = cardDef.Description,
                CardDefinition = cardDef
            };

            // The list keeps insertion order for saving, and the dictionary gives lookup by name.
            // Both are built from the same pairs.
            if (currentAttributeValues != null)
            {
                foreach (var kvp in currentAttributeValues)
                {
                    instance.CurrentAttributeValuesList.Add(new AttributeKeyValue { Key = kvp.Key, Value = kvp.Value });
                    instance.CurrentAttributeValues[kvp.Key] = kvp.Value;
                }
            }

            if (templateEntry.Attributes != null)
            {
                foreach (var attrSet in templateEntry.Attributes)
                {
                    var snapshot = AttributeValueSetSnapshot.CreateFrom(attrSet);
                    // Null attribute sets are dropped.
                    if (snapshot != null)
                        instance.AttributeValueSets.Add(snapshot);
                }
            }

            return instance;
        }

        /// <summary>
        /// Key-value pair for attribute values. Used for JSON serialization.
        /// </summary>
        [System.Serializable]
        public class AttributeKeyValue
        {
            public string Key = string.Empty;
            public string Value = string.Empty;
        }
    }
}
