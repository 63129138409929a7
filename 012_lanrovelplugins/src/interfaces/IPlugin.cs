namespace lanrovel.plugins.interfaces;

/// <summary>
/// Marker every rule plugin contract extends. Hosts find plugin types by this interface's full
/// name, so it has no members.
/// </summary>
public interface IPlugin
{
}
