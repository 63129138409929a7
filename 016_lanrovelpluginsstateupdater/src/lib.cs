/*
 * Defines numeric log levels, from 1 (most severe) to 4 (least), and the logger delegate the
 * plugin calls. The compiler fills in the member name, file and line at each call.
 */
using System.Runtime.CompilerServices;
using lanrovel.plugins.models;

namespace lanrovel.plugins.stateupdater
{
    /// <summary>Standard logging levels. Higher = less important.</summary>
    public static class LogLevel
    {
        public const int Error   = 1;
        public const int Warning = 2;
        public const int Info    = 3;
        public const int Debug   = 4;
    }

    public delegate void LoggerDelegate(
        object caller,
        string message,
        int level = LogLevel.Info,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);
}
