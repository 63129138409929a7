/*
 * Holds a plugin's raw assembly bytes, optional debug symbols and its lookup name.
 */
using System.Runtime.Loader;

namespace lanrovel.plugins.host;

public class CSPluginAssembly
{
    public string Name { get; set; } = "";
    public byte[] Dll { get; set; } = [];

    public byte[]? Pdb { get; set; }
}
