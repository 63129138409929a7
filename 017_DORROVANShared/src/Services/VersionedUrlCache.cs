namespace DORROVAN.Shared.Services;

/// <summary>
/// Version-aware, optionally byte-capped template preview URL cache shared by the editor,
/// pocket overview, shape-type browser, and shape-type selector. Entries store the
/// template's MetaChangeCounter at fetch time; <see cref="IsStale"/> lets each surface
/// refresh stale previews without clearing unrelated cache entries the way the old
/// clear-on-template-change wipe did.
///
/// Byte accounting counts only the UTF-16 string bytes of cached URL values (the retained
/// bulk), 2 bytes per character — the key and metadata are excluded, so treat the cap as
/// a soft lower bound on actual retention.
/// </summary>
public sealed class VersionedUrlCache
{
    private readonly Dictionary<string, (string Url, int Version, LinkedListNode<string> Node)> _entries =
        new(StringComparer.Ordinal);

    // LRU order, least-recently-used first; reads and writes move an entry to the tail.
    private readonly LinkedList<string> _lru = new();
    private readonly Dictionary<string, int> _pins = new(StringComparer.Ordinal);
    private readonly long _maxBytes;
    private long _bytes;

    /// <summary>maxBytes &lt;= 0 leaves the cache unbounded.</summary>
    public VersionedUrlCache(long maxBytes = 0)
    {
        _maxBytes = maxBytes;
    }

    /// <summary>Current entry count (test and diagnostic hook).</summary>
    public int Count => _entries.Count;

    /// <summary>Accounted UTF-16 string bytes of cached URLs (test and diagnostic hook).</summary>
    public long TotalUrlBytes => _bytes;

    /// <summary>Pinned entries (in-flight range reads). Test and diagnostic hook.</summary>
    public int PinnedCount => _pins.Count;

    /// <summary>True when a URL is cached under the key, regardless of version.</summary>
    public bool Contains(string? key) =>
        !string.IsNullOrEmpty(key) && _entries.ContainsKey(key!);

    /// <summary>
    /// True when the key has no URL or its cached version differs from the template's
    /// current MetaChangeCounter — the caller should re-fetch.
    /// </summary>
    public bool IsStale(string? key, int currentVersion) =>
        string.IsNullOrEmpty(key)
            || !_entries.TryGetValue(key!, out var entry)
            || entry.Version != currentVersion;

    /// <summary>Cached URL for the key, or null. Refreshes the key's LRU position.</summary>
    public string? Get(string? key)
    {
        if (string.IsNullOrEmpty(key) || !_entries.TryGetValue(key!, out var entry))
        {
            return null;
        }

        // A node detached by RemoveEntry has a null List; moving it would throw.
        if (entry.Node.List != null)
        {
            _lru.Remove(entry.Node);
            _lru.AddLast(entry.Node);
        }

        return entry.Url;
    }

    /// <summary>
    /// Stores a URL for the key at the template's current MetaChangeCounter version,
    /// then evicts least-recently-used entries until the byte cap holds.
    /// </summary>
    public void Put(string key, string url, int version)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(url))
        {
            return;
        }

        if (_entries.TryGetValue(key, out var existing))
        {
            // Replacing a URL adjusts bytes by the length difference: 40 chars replaced by 30
            // lowers the count by 20 bytes.
            _bytes += (url.Length - existing.Url.Length) * 2L;
            _lru.Remove(existing.Node);
            _lru.AddLast(existing.Node);
            _entries[key] = (url, version, existing.Node);
        }
        else
        {
            var node = _lru.AddLast(key);
            _entries[key] = (url, version, node);
            _bytes += url.Length * 2L;
        }

        // The just-written entry is shielded from its own eviction, so one oversized put can leave
        // bytes over the cap.
        EvictOverBudget(_entries[key].Node);
    }

    /// <summary>Pin keys for the duration of an in-flight range read. Pinned entries are
    /// never evicted, so cooperative bounds serialization cannot discard an active pan's
    /// decoded views. Pinning is reference counted per key.</summary>
    public void PinRange(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            // A missing key leaves count at zero, so the first pin stores 1.
            _pins.TryGetValue(key, out var count);
            _pins[key] = count + 1;
        }
    }

    /// <summary>Release pins taken by <see cref="PinRange"/>, then apply the byte cap.</summary>
    public void UnpinRange(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            if (string.IsNullOrEmpty(key) || !_pins.TryGetValue(key, out var count))
            {
                continue;
            }

            // Unpinning an unknown key is skipped, so extra unpins cannot drive the count below
            // zero.
            if (count <= 1)
            {
                _pins.Remove(key);
            }
            else
            {
                _pins[key] = count - 1;
            }
        }

        // Evictions deferred while entries were pinned run here once the pins drop.
        EvictOverBudget();
    }

    private void EvictOverBudget(LinkedListNode<string>? keep = null)
    {
        // A non-positive cap disables eviction entirely.
        if (_maxBytes <= 0 || _bytes <= _maxBytes)
        {
            return;
        }

        var node = _lru.First;
        while (node != null && _bytes > _maxBytes)
        {
            // Next is captured first because RemoveEntry detaches the node.
            var next = node.Next;
            // Pinned and kept nodes are stepped over, so the loop may end with bytes still above
            // the cap.
            if (!ReferenceEquals(node, keep) && !_pins.ContainsKey(node.Value))
            {
                RemoveEntry(node);
            }

            node = next;
        }
    }

    private void RemoveEntry(LinkedListNode<string> node)
    {
        if (_entries.TryGetValue(node.Value, out var entry))
        {
            _bytes -= entry.Url.Length * 2L;
            _entries.Remove(node.Value);
        }

        _lru.Remove(node);
    }

    /// <summary>
    /// Drops every entry not pinned by an in-flight range read. Returns the number removed.
    /// Pinned entries survive: cooperative bounds churn rebuilds every card's hash, so a
    /// wholesale clear mid pan-wave would delete durable renders the tiles still need
    /// (the generation-change clear overlapped the preview session's pins, and every tile
    /// then fell back to transient atlas file urls that swaps dispose). The full clear now
    /// happens between extraction passes, when nothing is pinned.
    /// </summary>
    public int Clear()
    {
        // Fast path when nothing is pinned: drop everything in one pass.
        if (_pins.Count == 0)
        {
            var removedAll = _entries.Count;
            _entries.Clear();
            _lru.Clear();
            _bytes = 0;
            return removedAll;
        }

        var removed = 0;
        var node = _lru.First;
        while (node != null)
        {
            var next = node.Next;
            if (!_pins.ContainsKey(node.Value))
            {
                RemoveEntry(node);
                removed++;
            }

            node = next;
        }

        return removed;
    }
}
