using lanrovel.plugins.models;

namespace lanrovel.shared.BGUI;

/// <summary>
/// authoring capability interface
/// </summary>
public interface IGameAuthoring
{
    Task<bool> SetZonePlugins(ContainerAddress address, List<string> pluginNames);

    Task<bool> AddComponent(DorrovanComponentInfo component);

    Task SendGameReset(int seed, string mode);

    // Sends the playfield's container version together with the catalog
    // version, envelope id, fingerprint, seed and mode.
    Task SendPlayfieldVersion(int catalogVersion, string playfieldEnvelopeId, string fingerprint, int seed, string mode);

    // As above, also carrying the playfield hints choice.
    Task SendPlayfieldVersion(int catalogVersion, string playfieldEnvelopeId, string fingerprint, int seed, string mode, bool hints);

    Task SendSwitchTable(string newTableUid);

    // Table eligibility for hints. Default true so tables stay
    // permissive unless they explicitly set the property.
    bool TableAllowsHints => true;

    /// <summary>
    /// Playfield hints authoring choice. Defaults to true.
    /// </summary>
    bool PlayfieldAllowsHints { get => true; set { } }
}
