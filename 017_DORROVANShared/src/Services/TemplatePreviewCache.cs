namespace DORROVAN.Shared.Services;

/// <summary>
/// Process-wide cache of decoded template preview thumbnails, shared by the pocket-card
/// overview and shape-type browser. Entries store the clean thumbnail path, the exact
/// fingerprint that produced it, and the loadable URL. Bounded by entry count and by
/// UTF-16 string bytes (path + fingerprint + URL), and cleared wholesale on project change.
/// The epoch increments on every project reset, so in-flight loads can check whether
/// their result still belongs to the current session.
/// </summary>
public sealed class TemplatePreviewCache
{
    private readonly Dictionary<string, (string Fingerprint, string Url)> _entries =
        new(StringComparer.Ordinal);
    private readonly long _maxBytes;
    private readonly int _maxEntries;
    private string? _project;

    /// <summary>
    /// Defaults: 8 MiB of accounted string bytes and 100 entries.
    /// </summary>
    public TemplatePreviewCache(long maxBytes = 8L * 1024 * 1024, int maxEntries = 100)
    {
        _maxBytes = maxBytes;
        _maxEntries = maxEntries;
    }

    /// <summary>Increments on every project reset (clear or switch), invalidating in-flight tokens.</summary>
    public int Epoch { get; private set; }

    /// <summary>Current entry count (test and diagnostic hook).</summary>
    public int Count => _entries.Count;

    /// <summary>Accounted string bytes (test and diagnostic hook).</summary>
    public long Bytes { get; private set; }

    /// <summary>
    /// Reset the cache for a project switch; no-op when the project is unchanged.
    /// Bumps the epoch so loads holding old tokens are refused by <see cref="Store"/>.
    /// </summary>
    public void SwitchProject(string? project)
    {
        // Ordinal string equality, so a null project is its own session and switching between
        // nulls is a no-op.
        if (_project == project)
        {
            return;
        }

        _project = project;
        _entries.Clear();
        Bytes = 0;
        Epoch++;
    }

    /// <summary>Cached entry for a path, if any.</summary>
    public (string Fingerprint, string Url)? Get(string path) =>
        _entries.TryGetValue(path, out var entry) ? entry : null;

    /// <summary>
    /// Store a decoded entry under the project and epoch that produced it. Refuses
    /// stale project/epoch tokens, drops any previous entry for the path, and enforces
    /// the byte and entry budgets by evicting the oldest entries before insert.
    /// </summary>
    public bool Store(string? project, int epoch, string path, string fingerprint, string url)
    {
        // Results begun under another project or an earlier epoch are dropped so a late load
        // cannot repopulate a reset cache.
        if (_project != project || Epoch != epoch)
        {
            return false;
        }

        var size = Size(path, fingerprint, url);
        // The old entry is removed and its bytes released before budget checks, so replacing a
        // path never double counts.
        if (_entries.Remove(path, out var old))
        {
            Bytes -= Size(path, old.Fingerprint, old.Url);
        }

        // An entry larger than the whole budget, or a zero entry cap, is refused; the previous
        // entry for the path stays removed.
        if (size > _maxBytes || _maxEntries <= 0)
        {
            return false;
        }

        // Evicts from First(), which follows Dictionary enumeration order; this is oldest-first
        // only while no removals have left reusable slots.
        while (_entries.Count > 0 && (Bytes + size > _maxBytes || _entries.Count >= _maxEntries))
        {
            var first = _entries.First();
            _entries.Remove(first.Key);
            Bytes -= Size(first.Key, first.Value.Fingerprint, first.Value.Url);
        }

        _entries[path] = (fingerprint, url);
        Bytes += size;
        return true;
    }

    /// <summary>
    /// UTF-16 is two bytes per char: lengths 10, 20 and 30 give 120 bytes.
    /// </summary>
    private static long Size(string path, string fingerprint, string url) =>
        2L * (path.Length + fingerprint.Length + url.Length);
}
