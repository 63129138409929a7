/*
 * Creates rule instances of type T from a plugin config and exposes a name.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.ruleengine
{
    public interface ITypedRuleFactory<T> where T : class
    {
        string Name { get; }
        T CreateInstance(lanrovel.plugins.models.PluginConfig config);
    }
}
