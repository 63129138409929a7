/*
 * Looks up another plugin by catalog name, returning it untyped for the caller to cast.
 */
namespace lanrovel.plugins.interfaces
{
    public interface IPluginsHub
    {
        object GetPlugin(string catalogName);
    }
}
