/*
 * Keeps two lookups over the same components: one by GUID and one for landing pads by a site,
 * group and sequence address. Register and Unregister update both maps together, so FindLandingPad
 * only returns components that are also reachable through FindByGuid. A GUID maps to exactly one
 * component, and re-registering it replaces the earlier entry.
 */
namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Maintains GUID → GameComponent lookup table, plus a landing pad index by address.
/// </summary>
public class GameComponentRegistry
{
    private readonly Dictionary<string, GameComponent> _byGuid = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only landing pads, keyed by SparseKey. Two pads that share an address collide here,
    /// and the later registration wins.
    /// </summary>
    private readonly Dictionary<string, GameComponent> _landingPadSparse = new(StringComparer.Ordinal);

    public void Register(GameComponent component)
    {
        if (component == null) throw new ArgumentNullException(nameof(component));
        if (string.IsNullOrEmpty(component.Guid)) throw new ArgumentException("Component must have a non-empty GUID");

        // On re-registration, drop the old pad's address entry only if it still maps to that same
        // object. A different pad that has since claimed the address keeps it.
        if (_byGuid.TryGetValue(component.Guid, out var previous) && previous.IsLandingPad && previous.LandingPadAttributes != null)
        {
            var oldAttrs = previous.LandingPadAttributes;
            string oldKey = SparseKey(oldAttrs.SiteIndex, oldAttrs.GroupIndex, oldAttrs.SequenceIndex);
            if (_landingPadSparse.TryGetValue(oldKey, out var atOld) && ReferenceEquals(atOld, previous))
                _landingPadSparse.Remove(oldKey);
        }
        // Updated before re-indexing, so a component that is no longer a landing pad is still
        // found by GUID.
        _byGuid[component.Guid] = component;

        if (component.IsLandingPad && component.LandingPadAttributes != null)
        {
            var attrs = component.LandingPadAttributes;
            string sparseKey = SparseKey(attrs.SiteIndex, attrs.GroupIndex, attrs.SequenceIndex);
            _landingPadSparse[sparseKey] = component;
        }
    }

    public void Unregister(string guid)
    {
        if (!_byGuid.TryGetValue(guid, out var component)) return;
        _byGuid.Remove(guid);

        if (component.IsLandingPad && component.LandingPadAttributes != null)
        {
            var attrs = component.LandingPadAttributes;
            string sparseKey = SparseKey(attrs.SiteIndex, attrs.GroupIndex, attrs.SequenceIndex);
            _landingPadSparse.Remove(sparseKey);
        }
    }

    public void Clear()
    {
        _byGuid.Clear();
        _landingPadSparse.Clear();
    }

    public GameComponent? FindByGuid(string guid) =>
        string.IsNullOrEmpty(guid) ? null : _byGuid.GetValueOrDefault(guid);

    /// <summary>
    /// O(1) landing pad lookup by 3D address (site, group, slot within group).
    /// </summary>
    public GameComponent? FindLandingPad(int siteIndex, int groupIndex, int sequenceIndex)
    {
        string key = SparseKey(siteIndex, groupIndex, sequenceIndex);
        return _landingPadSparse.GetValueOrDefault(key);
    }

    public IEnumerable<GameComponent> All => _byGuid.Values;
    public int Count => _byGuid.Count;

    /// <summary>
    /// For example, (1, 2, 3) becomes "1,2,3". The commas keep (1, 23, 4) and (12, 3, 4) from
    /// producing the same key.
    /// </summary>
    private static string SparseKey(int site, int group, int seq) => $"{site},{group},{seq}";
}
