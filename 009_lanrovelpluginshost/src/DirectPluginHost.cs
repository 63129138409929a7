/*
 * Loads plugin assemblies from byte arrays, picks a plugin type from each, and keeps a catalog
 * that maps names to those types. AddCSAssembly loads an assembly or reuses a cached one and
 * returns the type it picked. Callers then pass a catalog name and that type to RegisterPlugin,
 * and later ask CreatePluginWrapper for that name. Byte-loaded assemblies are cached by simple
 * name and returned through the AppDomain's AssemblyResolve event, so a plugin that references an
 * assembly loaded earlier can bind to it. Each wrapper creates its plugin instance as it is built
 * and casts that instance to typed interfaces on request.
 */
using lanrovel.plugins.interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace lanrovel.plugins.host;

internal sealed class DirectPluginHost : IPluginHost, IDisposable
{
    /// <summary>
    /// Plugins are recognised by this interface's full name as a string rather than by type
    /// identity, so an IPlugin from a separately loaded copy of the interfaces assembly still
    /// counts.
    /// </summary>
    private const string PluginMarkerFullName = "lanrovel.plugins.interfaces.IPlugin";
    private readonly ILogger<DirectPluginHost> _logger;
    /// <summary>
    /// Keyed by assembly simple name; AddCSAssembly reads it for reuse and OnAssemblyResolve reads
    /// it to answer resolve requests.
    /// </summary>
    private readonly Dictionary<string, Assembly> _byteLoadedAssemblies = new();
    /// <summary>
    /// Maps catalog names to plugin types; the default comparer makes these names case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Type> _plugins = new();

    public DirectPluginHost(ILogger<DirectPluginHost> logger)
    {
        _logger = logger;
        // The event is process-wide, so the host keeps answering resolve requests, and stays
        // referenced by the event, until it is disposed.
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    public void Dispose()
    {
        AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    }

    private Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        var requestedName = new AssemblyName(args.Name).Name;
        if (string.IsNullOrEmpty(requestedName))
        {
            return null;
        }

        return _byteLoadedAssemblies.TryGetValue(requestedName, out var assembly) ? assembly : null;
    }

    public Type AddCSAssembly(CSPluginAssembly pluginAssembly)
    {
        Assembly loadedAssembly;
        // The lookup uses the caller-supplied Name, but entries are stored under the assembly's
        // own simple name, so an assembly is reused only when the two names are the same.
        if (_byteLoadedAssemblies.TryGetValue(pluginAssembly.Name, out var existingLoadedAssembly))
        {
            loadedAssembly = existingLoadedAssembly;
        }
        else
        {
            // Loading the symbols together with the image gives line numbers in stack traces from
            // plugin code.
            loadedAssembly = pluginAssembly.Pdb != null
                ? Assembly.Load(pluginAssembly.Dll, pluginAssembly.Pdb)
                : Assembly.Load(pluginAssembly.Dll);

            var loadedName = loadedAssembly.GetName().Name;
            if (!string.IsNullOrEmpty(loadedName))
            {
                _byteLoadedAssemblies[loadedName] = loadedAssembly;
            }
        }

        // The supplied Name also serves as the preferred type name for selection.
        return GetPluginType(loadedAssembly, pluginAssembly.Name);
    }

    private Type? GetPluginType(Assembly assembly, string? preferredTypeName = null)
    {
        Type[] types;

        try
        {
            // GetTypes throws when a type's dependencies cannot be resolved; the wrapping
            // exception adds which assembly failed.
            types = assembly.GetTypes();
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to get types from assembly {assembly.FullName}", ex);
        }

        Type? firstPluginMatch = null;
        Type? preferredPluginMatch = null;

        foreach (var type in types)
        {
            // Interfaces and abstract types cannot be instantiated by the wrapper, so they are
            // never candidates.
            if (type.IsInterface || type.IsAbstract)
            {
                continue;
            }

            var implementsIPlugin = false;
            foreach (var iface in type.GetInterfaces())
            {
                if (string.Equals(iface.FullName, PluginMarkerFullName, StringComparison.Ordinal))
                {
                    implementsIPlugin = true;
                    break;
                }
            }

            if (!implementsIPlugin)
            {
                continue;
            }

            // Selection order is an exact case-insensitive name match, which returns at once, then
            // the first type whose name starts with the preference, then the first plugin type.
            // Example: with preference "Clock" and types AlarmPlugin and ClockPlugin, neither
            // matches exactly, ClockPlugin becomes the prefix match, and it is returned ahead of
            // AlarmPlugin.
            if (!string.IsNullOrEmpty(preferredTypeName))
            {
                // Exact match wins immediately.
                if (string.Equals(type.Name, preferredTypeName, StringComparison.OrdinalIgnoreCase))
                {
                    return type;
                }

                // Best candidate so far: a type whose name starts with preferredTypeName.
                preferredPluginMatch ??= type.Name.StartsWith(preferredTypeName, StringComparison.OrdinalIgnoreCase)
                    ? type
                    : null;
            }

            firstPluginMatch ??= type;
        }

        // Null when the assembly has no concrete plugin type.
        return preferredPluginMatch ?? firstPluginMatch;
    }

    public void RegisterPlugin(string pluginCatalogName, Type pluginType)
    {
        // The first registration for a name wins; later ones are logged and ignored, even when
        // they bring a different type.
        if (_plugins.ContainsKey(pluginCatalogName))
        {
            _logger.LogInformation("Plugin {PluginCatalogName} already registered, skipping duplicate", pluginCatalogName);
            return;
        }
        _plugins[pluginCatalogName] = pluginType;
    }

    public IPluginWrapper CreatePluginWrapper(string pluginFactoryName)
    {
        if (!_plugins.TryGetValue(pluginFactoryName, out var type))
        {
            throw new Exception("Plugin " + pluginFactoryName + " not found");
        }
        // Each call builds a new wrapper, which constructs a plugin instance straight away.
        return new DirectPluginWrapper(type);
    }
}

/// <summary>
/// Wraps one plugin type: a single instance made at construction serves GetTypedInterface, while
/// CreateInstance hands out new instances.
/// </summary>
internal sealed class DirectPluginWrapper : IPluginWrapper
{
    private readonly Type _pluginType;
    private readonly object _cachedInstance;

    public DirectPluginWrapper(Type pluginType)
    {
        _pluginType = pluginType;
        InterfaceName = DerivePluginContractName(pluginType);
        // Creating the instance here means a failing plugin constructor throws from
        // CreatePluginWrapper rather than on first use.
        _cachedInstance = CreateInstance();
    }

    public Type PluginType => _pluginType;
    public string InterfaceName { get; }

    public object CreateInstance()
    {
        // Activator.CreateInstance needs a public parameterless constructor; each call returns a
        // new object.
        return Activator.CreateInstance(_pluginType)
            ?? throw new InvalidOperationException("Failed to create instance of " + _pluginType.FullName);
    }

    public T GetTypedInterface<T>() where T : class
    {
        // Succeeds only when T is the same runtime type the instance implements; an interface with
        // the same name from another load of its assembly does not match.
        if (_cachedInstance is T typed)
        {
            return typed;
        }

        var instanceType = _cachedInstance.GetType();
        var targetType = typeof(T);
        var targetAssembly = targetType.Assembly;

        // Diagnose in detail before throwing.
        string diagnosis = "instance does not implement an interface with that name at all";

        // Matching by full name tells a missing interface apart from one whose assembly was loaded
        // twice; comparing locations then says why the two identities differ.
        var matchingInterface = Array.Find(instanceType.GetInterfaces(), i => i.FullName == targetType.FullName);
        if (matchingInterface != null)
        {
            diagnosis = matchingInterface.Assembly.Location != targetAssembly.Location
                ? $"same interface name, but its assembly was loaded from a DIFFERENT LOCATION ({matchingInterface.Assembly.Location} vs {targetAssembly.Location})"
                : "same interface name, same assembly version and location, but DIFFERENT ASSEMBLY INSTANCES (load context issue)";
        }

        throw new InvalidOperationException(
            "Cannot cast plugin instance to target interface\n" +
            $"  Instance type:   {instanceType.FullName}\n" +
            $"  Instance asm:    {instanceType.Assembly.FullName}\n" +
            $"  Instance loc:    {instanceType.Assembly.Location}\n" +
            $"  Target type:     {targetType.FullName}\n" +
            $"  Target asm:      {targetAssembly.FullName}\n" +
            $"  Target loc:      {targetAssembly.Location}\n" +
            $"  Diagnosis:       {diagnosis}\n");
    }

    static string DerivePluginContractName(Type pluginType)
    {
        // Picks an interface derived from IPlugin, excluding IPlugin itself; for a class
        // implementing IWeatherPlugin : IPlugin the result is "IWeatherPlugin". First throws
        // InvalidOperationException when no such interface exists.
        return pluginType
            .GetInterfaces()
            .First(i => typeof(IPlugin).IsAssignableFrom(i) && i != typeof(IPlugin))
            .Name;
    }
}
