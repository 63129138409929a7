/*
 * Declares three optional single-method interfaces through which a rule receives its plugin
 * configuration, the plugins hub, or the current label values.
 */
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using System.Collections.Generic;

namespace lanrovel.plugins
{
    public interface IConfigurableRule
    {
        void SetConfig(PluginConfig config);
    }

    public interface IHubAwareRule
    {
        void SetHub(IPluginsHub hub);
    }

    public interface ILabelAwareRule
    {
        void SetLabelValues(IReadOnlyDictionary<string, string> labelValues);
    }
}
