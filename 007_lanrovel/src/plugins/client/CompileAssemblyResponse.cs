/*
 * Holds a plugin compile's exit code, captured stdout and stderr, and the DLL and PDB bytes in
 * read-only fields.
 */
namespace lanrovel.plugins.client;

public sealed class CompileAssemblyResponse(int exitCode, string stdOut, string stdErr, byte[] dll, byte[] pdb)
{
    public readonly int ExitCode = exitCode;
    public readonly string StdOut = stdOut;
    public readonly string StdErr = stdErr;
    public readonly byte[] Dll = dll;
    public readonly byte[] Pdb = pdb;
}
