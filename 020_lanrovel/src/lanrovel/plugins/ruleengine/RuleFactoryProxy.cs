/*
 * Creates rule instances of a stored plugin type through its parameterless constructor and casts
 * each one to T. It then passes the config and the hub only to instances that implement the
 * matching interfaces. Name holds the catalog name given at construction.
 */
using System;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.plugins.ruleengine;

/// <summary>Host-built rule factory: instantiates the plugin type from the catalog and wires optional hub injection.</summary>
public sealed class RuleFactoryProxy<T> : ITypedRuleFactory<T> where T : class
{
  private readonly Type _pluginType;
  private readonly IPluginsHub _hub;

  public string Name { get; }

  public RuleFactoryProxy(Type pluginType, IPluginsHub hub, string catalogName)
  {
    _pluginType = pluginType;
    _hub = hub;
    Name = catalogName;
  }

  public T CreateInstance(PluginConfig config)
  {
    // The cast throws if the plugin type is not a T. Config is applied before the hub is set.
    var instance = (T)(Activator.CreateInstance(_pluginType) ?? throw new InvalidOperationException("Failed to create instance of " + _pluginType.FullName));
    if (instance is IConfigurableRule configurable)
      configurable.SetConfig(config);
    if (instance is IHubAwareRule hubAware)
      hubAware.SetHub(_hub);
    return instance;
  }
}
