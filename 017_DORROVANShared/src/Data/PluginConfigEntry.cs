using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data;

/// <summary>
/// A single key-value pair for plugin configuration persistence.
/// </summary>
[Serializable]
public class PluginConfigValue
{
    /// <summary>
    /// Kept as a list of pairs so the JSON stays an array; keys are compared ordinally and
    /// case-sensitively.
    /// </summary>
    public string Key = string.Empty;
    public string Value = string.Empty;

    public PluginConfigValue() { }

    public PluginConfigValue(string key, string value)
    {
        Key = key;
        Value = value;
    }
}

/// <summary>
/// Represents a persisted plugin configuration entry with key-value pairs.
/// Uses List&lt;PluginConfigValue&gt; instead of Dictionary for JSON serialization.
/// </summary>
[Serializable]
public class PluginConfigEntry
{
    public string PluginName = string.Empty;
    public List<PluginConfigValue> Values = new();

    public PluginConfigEntry() { }

    public PluginConfigEntry(string pluginName)
    {
        PluginName = pluginName;
        Values = new List<PluginConfigValue>();
    }

    /// <summary>Get a config value by key, or null if not found.</summary>
    public string? GetValue(string key)
    {
        // Linear search returns the first matching key; duplicates after it are ignored.
        for (var i = 0; i < Values.Count; i++)
            if (Values[i].Key == key)
                return Values[i].Value;
        return null;
    }

    /// <summary>Set a config value, adding it if not present.</summary>
    public void SetValue(string key, string value)
    {
        // Only the first entry with the key is updated; a new pair is appended when none matches.
        for (var i = 0; i < Values.Count; i++)
        {
            if (Values[i].Key == key)
            {
                Values[i].Value = value;
                return;
            }
        }

        Values.Add(new PluginConfigValue(key, value));
    }
}
