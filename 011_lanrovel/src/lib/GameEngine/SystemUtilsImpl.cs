/*
 * Implements the plugin console-print calls. Both caller-aware methods pass only the output and
 * level to consolePrint, whose body is empty, so nothing is written and the caller details and
 * player name go unused.
 */
using lanrovel.plugins.interfaces;
using Microsoft.Extensions.Logging;

namespace lanrovel.lib.GameEngine;

public class SystemUtilsImpl : ISystemUtils
{
    public void consolePrint(string output, int loglevel = 1) { }

    public void consolePrintWithCaller(string output, int loglevel, string memberName, string filePath, int lineNumber) { consolePrint(output, loglevel); }

    public void LogConsolePrintWithCaller(string output, int loglevel, string memberName, string filePath, int lineNumber, string playerName)
    {
        consolePrint(output, loglevel);
    }
}
