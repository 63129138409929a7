/*
 * Lets a plugin answer a named query with JSON arguments, returning a string.
 */
namespace lanrovel.plugins.interfaces
{
    public interface IPluginQuery
    {
        string Query(string method, string argsJson);
    }
}
