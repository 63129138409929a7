/*
 * PluginReference stores one plugin name but compares by the key that PluginKey.ToKey derives from
 * it, so differently spelled names can count as the same plugin. PluginReferenceConverter lets
 * these references load from a bare string or from several object shapes, and always saves them as
 * an object. The list extensions route every lookup and removal through MatchesName, so they use
 * the same key rule as Equals.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanrovel.shared.BGUI;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Blob-level reference to an AI plugin, matched by plugin key.
/// </summary>
[Serializable]
[JsonConverter(typeof(PluginReferenceConverter))]
public sealed class PluginReference
{
    public string PluginName = "";

    public PluginReference() { }

    public PluginReference(string pluginName) => PluginName = pluginName ?? "";

    public static PluginReference FromName(string pluginName) => new(pluginName);

    /// <summary>
    /// A temporary reference is built so matching follows the same key rule as Equals, and a null
    /// argument becomes an empty name through the constructor.
    /// </summary>
    public bool MatchesName(string pluginName) => Equals(new PluginReference(pluginName));

    public override string ToString() => PluginName;

    /// <summary>
    /// Equals and GetHashCode both use the key, not the raw name, so a HashSet or Dictionary of
    /// references stays consistent with Equals.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is PluginReference other && PluginKey.ToKey(PluginName) == PluginKey.ToKey(other.PluginName);

    /// <summary>
    /// The fallback to an empty string covers a public PluginName field set to null after
    /// construction.
    /// </summary>
    public override int GetHashCode() => PluginKey.ToKey(PluginName ?? "").GetHashCode();
}

/// <summary>
/// Reads either the flat-string or legacy object-shaped form of a
/// <see cref="PluginReference"/>; always writes the canonical
/// <c>{"pluginName": ""}</c> object.
/// </summary>
public sealed class PluginReferenceConverter : JsonConverter<PluginReference>
{
    public override PluginReference? ReadJson(JsonReader reader, Type objectType, PluginReference? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.String)
            return new PluginReference(reader.Value as string ?? "");

        if (reader.TokenType == JsonToken.StartObject)
        {
            var obj = JObject.Load(reader);
            // The first of these four properties that is present supplies the name, so an object
            // with both pluginName and name uses pluginName.
            var pluginName = obj["pluginName"]?.ToString()
                ?? obj["catalogName"]?.ToString()
                ?? obj["displayName"]?.ToString()
                ?? obj["name"]?.ToString()
                ?? "";
            return new PluginReference(pluginName);
        }

        // Any other token, such as a null or a number, yields a reference with an empty name
        // rather than null.
        return new PluginReference();
    }

    public override void WriteJson(JsonWriter writer, PluginReference? value, JsonSerializer serializer)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("pluginName");
        // A null reference is written as an object with an empty pluginName, not as a JSON null.
        writer.WriteValue(value?.PluginName ?? "");
        writer.WriteEndObject();
    }
}

/// <summary>
/// Query and mutate helpers for referencing-plugin name lists carried by blocks.
/// Names are matched through <see cref="PluginKey.ToKey"/>.
/// </summary>
public static class PluginReferenceListExtensions
{
    public static bool ContainsName(this System.Collections.Generic.List<PluginReference>? list, string pluginName)
    {
        if (list is null) return false;
        for (int i = 0; i < list.Count; i++)
            if (list[i].MatchesName(pluginName)) return true;
        return false;
    }

    public static bool RemoveByName(this System.Collections.Generic.List<PluginReference>? list, string pluginName)
    {
        if (list is null) return false;
        // RemoveAll drops every entry whose key matches, including duplicates, and returns true if
        // at least one entry was removed.
        return list.RemoveAll(p => p.MatchesName(pluginName)) > 0;
    }

    public static System.Collections.Generic.List<string> ToNameList(this System.Collections.Generic.List<PluginReference>? list)
    {
        if (list is null) return new System.Collections.Generic.List<string>();
        return list.Select(p => p.PluginName).ToList();
    }
}
