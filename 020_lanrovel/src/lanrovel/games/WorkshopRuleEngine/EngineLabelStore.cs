/*
 * Caches label text keyed by container, group and sequence index. Snapshot copies the map so
 * ChangedSince can later compare against it, while Live exposes the map itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;


internal sealed class EngineLabelStore
{
    private readonly Dictionary<string, string> _values = new();

    public void Set(UIUpdate update)
    {
        // Null text is stored as empty, so Get returns null only for a missing key.
        _values[update.LabelCacheKey()] = update.Text ?? string.Empty;
    }

    public void Set(int containerIndex, int groupIndex, int sequenceIndex, string value)
    {
        _values[UIUpdate.LabelCacheKey(containerIndex, groupIndex, sequenceIndex)] = value;
    }

    public void SetRaw(string key, string value)
    {
        _values[key] = value;
    }

    public string? Get(int groupIndex, int sequenceIndex = 0, int containerIndex = 0)
    {
        // Parameters come in a different order from the key parts, and container and sequence
        // default to 0.
        return _values.TryGetValue(UIUpdate.LabelCacheKey(containerIndex, groupIndex, sequenceIndex), out var value)
            ? value
            : null;
    }

    public Dictionary<string, string> Snapshot()
    {
        return new Dictionary<string, string>(_values);
    }

    public IReadOnlyDictionary<string, string> Live => _values;

    public bool ChangedSince(IReadOnlyDictionary<string, string> snapshot)
    {
        // The count check catches removed keys; the ordinal per-key check catches added or changed
        // ones.
        return _values.Count != snapshot.Count ||
               _values.Any(kv => !snapshot.TryGetValue(kv.Key, out var old) ||
                                 !string.Equals(old, kv.Value, StringComparison.Ordinal));
    }

    public void Clear()
    {
        _values.Clear();
    }
}
