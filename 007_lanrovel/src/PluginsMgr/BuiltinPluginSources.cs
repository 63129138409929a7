using System.IO;
using System.Reflection;
using lanrovel.shared.BGUI;
using lanrovel.shared.PluginsMgr;

namespace lanrovel.PluginsMgr;

/// <summary>
/// Reads the source files of a plugin out of the embedded resources of the <c>PluginSources</c> assembly.
/// Usable standalone, without a host or a compile step.
/// </summary>
public static class BuiltinPluginSources
{
    /// <summary>
    /// Loaded once on first use of the class; if PluginSources cannot be loaded, every member of
    /// this class fails with a type initializer exception.
    /// </summary>
    private static readonly Assembly _assembly = Assembly.Load("PluginSources");

    /// <summary>
    /// The plugin's source files as a name->content dictionary, or <c>null</c> if the plugin has no
    /// embedded sources.
    /// </summary>
    public static Task<IReadOnlyDictionary<string, string>?> ReadLiveAsync(string pluginName)
    {
        // An empty result maps to null, matching the documented contract.
        var sources = ReadSources(pluginName);
        return Task.FromResult<IReadOnlyDictionary<string, string>?>(
            sources.Count == 0
                ? null
                : sources.ToDictionary(f => f.FileName, f => f.Content, StringComparer.Ordinal));
    }

    internal static List<FileTextContent> ReadSources(string pluginKeyName)
    {
        string wantedKey = PluginKey.ToKey(pluginKeyName);
        var result = new List<FileTextContent>();
        // The returned list has no guaranteed order, and a plugin with no matching resources
        // yields an empty list, never null.
        foreach (string resourceName in _assembly.GetManifestResourceNames())
        {
            if (!resourceName.EndsWith(".cs", StringComparison.Ordinal))
                continue;

            // Resource names are dotted manifest paths (folders/filenames joined with '.'), with the
            // relative folder (e.g. "Plugins.TheMap") appearing somewhere between the assembly root
            // and the trailing filename - matched per-segment, excluding the file's own name.
            string[] segments = resourceName.Split('.');
            int matchIndex = -1;
            // Stops at Length - 2 so the filename stem and the "cs" extension are never taken as
            // the folder; for "A.Plugins.TheMap.Foo.cs" only "A", "Plugins" and "TheMap" are
            // checked.
            for (int i = 0; i < segments.Length - 2; i++)
            {
                if (PluginKey.ToKey(segments[i]) == wantedKey)
                {
                    matchIndex = i;
                    break;
                }
            }
            if (matchIndex < 0)
                continue;

            // Everything after the plugin folder segment is the file name (subfolders and dots kept)
            string fileName = string.Join(".", segments, matchIndex + 1, segments.Length - matchIndex - 1);
            string? text = ReadResourceAsString(resourceName);
            if (text != null)
            {
                result.Add(new FileTextContent(fileName, text));
            }
        }
        return result;
    }

    private static string? ReadResourceAsString(string resourceName)
    {
        using Stream? stream = _assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
