using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data;

/// <summary>
/// The rule_book document blob. Each section's rich-text content is stored at
/// sections.&lt;id&gt; using the id from RuleBookSections.ToId.
///
/// JSON serialization uses JsonSerializerSettings with NullValueHandling.Ignore and
/// Formatting.Indented — null fields are omitted. Unknown top-level keys are captured
/// by the [JsonExtensionData] property and round-trip back out unchanged.
/// </summary>
public sealed class RuleBookDocument
{
    /// <summary>Wire format version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Schema version recorded in the blob.
    /// </summary>
    [JsonProperty("schema_version")]
    public int? SchemaVersion { get; set; }

    /// <summary>
    /// The sections, keyed by their canonical id. Sections the user has never authored
    /// are simply absent from this map.
    /// </summary>
    [JsonProperty("sections")]
    public Dictionary<string, RuleBookSection> Sections { get; set; }

    /// <summary>
    /// Unknown top-level keys carried forward on round-trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> ExtraData { get; set; }

    /// <summary>
    /// Shared by ToJson; NullValueHandling.Ignore omits absent sections, null html and a null
    /// schema version from the output.
    /// </summary>
    private static readonly JsonSerializerSettings s_settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.Indented,
    };

    /// <summary>Returns a fresh document pre-stamped with the current schema version and
    /// an empty section map.</summary>
    public static RuleBookDocument CreateEmpty() => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        Sections = new Dictionary<string, RuleBookSection>(StringComparer.Ordinal),
    };

    /// <summary>
    /// Returns the html body for a given section, or null when the section has no
    /// stored entry (matches the absent-key convention in <see cref="Sections"/>).
    /// </summary>
    public string GetHtml(RuleBookSectionId section)
    {
        // Sections may be null after deserialising a blob with no "sections" key.
        if (Sections == null) return null;
        // A key present with a null entry is treated the same as an absent key.
        return Sections.TryGetValue(RuleBookSections.ToId(section), out var entry) ? entry?.Html : null;
    }

    /// <summary>
    /// Writes the html body for a given section, allocating the section map and entry
    /// when absent.
    /// </summary>
    public void SetHtml(RuleBookSectionId section, string html)
    {
        // Rejecting here keeps the document from holding a second copy of Goal or Glossary
        // content.
        if (!RuleBookSections.IsStoredInDocument(section))
        {
            throw new InvalidOperationException(
                $"Section '{RuleBookSections.ToId(section)}' is not stored in RuleBookDocument. " +
                "The Rules entry is a group header with no content; one sub-section is backed by the " +
                "gameRules asset (see IsBackedByGameRulesAsset); glossary lives in KeywordManifest. " +
                "Writing it here would create a second source of truth.");
        }

        // A dictionary created by the deserialiser uses the default comparer; this one is only
        // allocated when none exists.
        Sections ??= new Dictionary<string, RuleBookSection>(StringComparer.Ordinal);
        var key = RuleBookSections.ToId(section);
        // An existing entry is updated in place so its ExtraData survives the round-trip.
        if (Sections.TryGetValue(key, out var entry) && entry != null)
        {
            entry.Html = html;
        }
        else
        {
            Sections[key] = new RuleBookSection { Html = html };
        }
    }

    /// <summary>
    /// Serialises the document to its JSON form — null fields are omitted and the
    /// output is indented.
    /// </summary>
    public string ToJson() => JsonConvert.SerializeObject(this, s_settings);

    /// <summary>
    /// Parses a document blob back into a typed instance, or returns null for blank
    /// input. Throws whatever JsonConvert.DeserializeObject throws on malformed input.
    /// </summary>
    public static RuleBookDocument FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Can still return null, for example when the JSON text is the literal null.
        return JsonConvert.DeserializeObject<RuleBookDocument>(json);
    }
}
