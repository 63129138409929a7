using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

//
// Serializable manifest of keyword definitions. Stored as its own JSON sheet
// inside a ZIP bundle alongside .bglz files. No runtime references.
//

namespace DORROVAN.Shared.Data
{
    /// <summary>Shared deserialize settings used by all keyword/iterator parsers.
    /// DateParseHandling=None prevents Newtonsoft from auto-parsing strings like
    /// "2024-03-19" as DateTime, which would poison System.Text.Json deserialization.</summary>
    public static class KeywordManifestJson
    {
        /// <summary>
        /// Shared settings so that date-like strings stay plain strings when keywords are parsed.
        /// </summary>
        public static readonly JsonSerializerSettings DeserializeSettings = new() { DateParseHandling = DateParseHandling.None };
    }

    /// <summary>
    /// Top-level manifest attached to a card article.
    /// Uses Newtonsoft.Json which preserves extra JSON fields via [JsonExtensionData],
    /// so the backend can round-trip unknown properties unchanged.
    /// </summary>
    public class KeywordManifest
    {
        //
        // When true, manifest parsing failed — this is NOT an empty manifest.
        // Downstream phases must NOT use this object. Either retry reload,
        // skip processing, or leave the original reference completely untouched.
        //
        [JsonIgnore]
        public bool IsLoadFailurePlaceholder;

        [JsonProperty("Keywords")]
        public List<KeywordEntry> Keywords = [];

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtraData;

        /// <summary>Manifest ↔ textArticle.data.keywordManifest</summary>
        public void ReplaceContentFrom(KeywordManifest source)
        {
            // A null source, or copying a manifest onto itself, is a no-op. Without the self
            // check, Clear() would empty the list it is about to copy from.
            if (source == null || ReferenceEquals(this, source))
            {
                return;
            }

            if (Keywords == null)
            {
                Keywords = new List<KeywordEntry>();
            }

            // The entries are copied into the existing list, not a new one, so other holders of
            // this list see the update. The KeywordEntry objects themselves are shared with the
            // source, not copied.
            if (!ReferenceEquals(Keywords, source.Keywords))
            {
                Keywords.Clear();
                if (source.Keywords != null)
                {
                    Keywords.AddRange(source.Keywords);
                }
            }

            // ExtraData is replaced only when the source has some; a null in the source keeps the
            // current extras.
            if (source.ExtraData != null)
            {
                ExtraData = source.ExtraData;
            }
        }

        // ------------------------------------------------------------------
        //  Lookup helpers (used by the UI for cross-referencing)
        // ------------------------------------------------------------------

        /// <summary>Find a keyword by ID. Returns null if not found.</summary>
        public KeywordEntry GetKeyword(string keywordId)
        {
            if (string.IsNullOrEmpty(keywordId) || Keywords == null)
            {
                return null;
            }

            // The ID match is exact and case-sensitive. When IDs repeat, the first one found wins.
            return Keywords.Find(k => k.Id == keywordId);
        }

        /// <summary>Get the display name for a keyword ID (falls back to the ID itself).</summary>
        public string GetKeywordName(string keywordId)
        {
            var entry = GetKeyword(keywordId);
            // Falls back to the ID itself, and to an empty string for a null ID, so the result is
            // never null.
            return entry?.Name ?? keywordId ?? "";
        }

        /// <summary>Find a keyword by name (case-insensitive). Returns null if not found.</summary>
        public KeywordEntry FindByName(string name)
        {
            if (string.IsNullOrEmpty(name) || Keywords == null)
            {
                return null;
            }

            // The first keyword whose name matches ignoring case is returned, so "weather" finds
            // "Weather".
            return Keywords.Find(
                k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public KeywordEntry FindByNameAndType(string name, ValueKind type)
        {
            if (string.IsNullOrEmpty(name) || Keywords == null)
            {
                return null;
            }

            return Keywords.Find(
                k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase)
                     && k.Type == type);
        }

        /// <summary>
        /// Unlike GetOrCreateKeyword, a name already used by a different type returns null here
        /// instead of picking a new name. The name is trimmed first, so "  Size " reuses "Size".
        /// </summary>
        public KeywordEntry CreateOrReuseUniquelyNamed(string name, ValueKind type)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            name = name.Trim();

            var existing = FindByName(name);
            if (existing is not null)
            {
                if (existing.Type != type)
                {
                    return null;
                }

                return existing;
            }

            var created = new KeywordEntry(name, type);
            Keywords.Add(created);
            return created;
        }

        /// <summary>
        /// Find an existing keyword by name, or create a new one if not found.
        /// If a keyword with the same name but a different type exists, a numeric
        /// suffix is appended to make the name unique (e.g. "Weather 2").
        /// </summary>
        public KeywordEntry GetOrCreateKeyword(string name, ValueKind type = ValueKind.Text)
        {
            // The name is not trimmed here, so " Size" and "Size" count as different keywords.
            if (string.IsNullOrEmpty(name))
                return null;

            var existing = FindByName(name);
            if (existing != null)
            {
                if (existing.Type == type)
                    return existing;

                // Name collision with different type — find a unique name
                var suffix = 2;
                // Tries "Name 2", "Name 3" and so on. It stops at the first free name, or returns
                // an existing suffixed keyword that already has the right type. Because each
                // keyword has one name, this loop always ends.
                while (true)
                {
                    var candidate = name + " " + suffix;
                    var check = FindByName(candidate);
                    if (check == null)
                    {
                        name = candidate;
                        break;
                    }

                    if (check.Type == type)
                        return check;

                    suffix++;
                }
            }

            var entry = new KeywordEntry(name, type);
            Keywords.Add(entry);
            return entry;
        }
    }

    /// <summary>
    /// One keyword defined on a card. Describes its name, type, and all
    /// possible string values that can be entered.
    /// </summary>
    public class KeywordEntry
    {
        /// <summary>Unique identifier for this keyword.</summary>
        [JsonProperty("Id")]
        public string Id = "";

        /// <summary>Display name, e.g. "Size", "Colour", "Weather".</summary>
        [JsonProperty("Name")]
        public string Name = "";

        /// <summary>Type label for UI/validation. Optional, derived from values if missing.</summary>
        [JsonProperty("Type")]
        public ValueKind Type;

        /// <summary>
        /// The raw comma-separated string the user typed when creating this keyword
        /// (e.g. "a:5, b:2"). Preserved so the edit dialog can restore the exact input.
        /// </summary>
        [JsonProperty("RawInput")]
        public string RawInput;

        /// <summary>
        /// Definition or description text provided by the deck creator.
        /// Shown in tooltips and the keyword view to explain the keyword's purpose.
        /// Optional, null/empty means no definition provided.
        /// </summary>
        [JsonProperty("Definition")]
        public string Definition;

        /// <summary>Possible values this keyword can take.</summary>
        [JsonProperty("Values")]
        public List<KeywordValue> Values = [];

        /// <summary>
        /// Unknown JSON fields are kept here so they survive a load and save round trip.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtraData;

        /// <summary>
        /// The parameterless constructor leaves Id empty; the deserializer fills it in.
        /// </summary>
        public KeywordEntry()
        {
            
        }

        public KeywordEntry(string name, ValueKind type)
        {
            // Only this constructor gives the keyword a fresh GUID id.
            Id = Guid.NewGuid().ToString();
            Name = name ?? "New Keyword";
            Type = type;
            Values = [];
        }

        /// <summary>
        /// Copy <see cref="Definition"/> from <paramref name="source"/> when this keyword's
        /// Definition is empty, mirroring unified keyword update propagation.
        /// </summary>
        public void AdoptDefinitionFrom(KeywordEntry source)
        {
            if (source == null) return;
            // An existing definition that is not blank is never overwritten, and a blank source
            // never clears it.
            if (!string.IsNullOrWhiteSpace(Definition)) return;
            if (string.IsNullOrWhiteSpace(source.Definition)) return;
            Definition = source.Definition;
        }

        /// <summary>Find a value by ID. Returns null if not found.</summary>
        public KeywordValue GetValue(string keywordValueId)
        {
            if (string.IsNullOrEmpty(keywordValueId) || Values == null)
                return null;
            return Values.Find(v => v.Id == keywordValueId);
        }

        /// <summary>Find a value by its raw string. Returns null if not found.</summary>
        public KeywordValue FindByRaw(string rawString)
        {
            if (rawString == null || Values == null)
                return null;
            // Matching is exact and case-sensitive, so "red" does not find "Red".
            return Values.Find(v => v.Raw == rawString);
        }

        /// <summary>Add a new value to this keyword's allowed values list.</summary>
        public KeywordValue AddValue(string raw, string label = null)
        {
            // No duplicate check is done; use FindOrCreateValue to avoid adding the same raw
            // string twice.
            var kv = new KeywordValue(raw, label);
            Values.Add(kv);
            return kv;
        }

        /// <summary>Remove a value by ID. Returns true if found and removed.</summary>
        public bool RemoveValue(string keywordValueId)
        {
            // Removes every value with this ID, in case IDs repeat.
            return Values.RemoveAll(v => v.Id == keywordValueId) > 0;
        }

        /// <summary>
        /// Find value by raw string, or create it if not found.
        /// </summary>
        public KeywordValue FindOrCreateValue(string rawString)
        {
            var existing = FindByRaw(rawString);
            if (existing != null)
                return existing;
            return AddValue(rawString);
        }

        public override string ToString()
        {
            return $"KeywordEntry({Name}, {Type}, {Values?.Count ?? 0} values)";
        }
    }

    /// <summary>
    /// One possible value for a keyword. Contains the raw string the user typed
    /// and a display label (which may be user-customized for wide values).
    /// </summary>
    public class KeywordValue
    {
        /// <summary>Unique identifier for this value (e.g. a GUID).</summary>
        [JsonProperty("Id")]
        public string Id = "";

        /// <summary>The original string the deck creator typed (e.g. "99999999999", "Red", "0.5").</summary>
        [JsonProperty("Raw")]
        public string Raw = "";

        /// <summary>
        /// Display label. Defaults to Raw for short values.
        /// For wide numbers, auto-generated as "Value #N" — the Pro user can rename it.
        /// </summary>
        [JsonProperty("Label")]
        public string Label = "";

        /// <summary>
        /// When true, <see cref="Label"/> is still a generated default and may be refreshed when
        /// <see cref="Raw"/> changes (see <c>ScriptManifestLogic.SyncKeywordValueAutoLabels</c>).
        /// False after the user edits the label in the EntryScripts UI.
        /// </summary>
        [JsonProperty("LabelIsAuto")]
        public bool LabelIsAuto;

        /// <summary>
        /// Unknown JSON fields are kept here so they survive a load and save round trip.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtraData;

        public KeywordValue()
        {
        
        }

        public KeywordValue(string raw, string label = null)
        {
            // Only this constructor assigns a fresh GUID; deserialized values keep their stored
            // Id.
            Id = Guid.NewGuid().ToString();
            Raw = raw ?? "";
            Label = label ?? raw ?? "";
            // The label counts as auto when none was given or when it equals Raw, so passing the
            // raw string as the label still allows later refreshes.
            LabelIsAuto = string.IsNullOrEmpty(label) || label == Raw;
        }

        public override string ToString()
        {
            return $"KeywordValue({Raw}, label={Label})";
        }
    }
}
