/*
 * Supplies a build output directory: BaseDirectory returns the "cs" subfolder of the directory
 * given at construction, creating it first when it is missing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.IO;

public interface IBuilder
{
    String BaseDirectory();
}

public class BuilderImpl : IBuilder
{
    private readonly String _buildDir;

    public BuilderImpl(String buildDir)
    {
        _buildDir = buildDir;
    }

    public string BaseDirectory()
    {
        var dir = System.IO.Path.Combine(_buildDir, "cs");
        if (!System.IO.Directory.Exists(dir))
        {
            System.IO.Directory.CreateDirectory(dir);
        }
        return dir;
    }
}
