using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace DORROVAN.Shared.Logging
{
    /// <summary>
    /// Defines the logging levels for the system.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// None is never passed by any method here; handlers only receive Error, Warning, Info or
        /// Debug.
        /// </summary>
        None = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }

    /// <summary>
    /// Provides methods for logging messages at several levels.
    /// </summary>
    public static class DLogger
    {
        /// <summary>
        /// Handler for log messages. Receives the caller, the message, the level, the member name, the source file path and the line number.
        /// </summary>
        public static Action<object, string, LogLevel, string, string, int>? LogHandler;

        /// <summary>
        /// Logs an informational message with the caller's name and line number.
        /// </summary>
        /// <param name="caller">The object instance that is logging the message.</param>
        /// <param name="message">The message content.</param>
        /// <param name="memberName">The name of the method or member that invoked the logging (automatically populated).</param>
        /// <param name="sourceFilePath">The path of the source file (automatically populated).</param>
        /// <param name="sourceLineNumber">The line number where logging occurred (automatically populated).</param>
        public static void Log(object caller, object message, 
            [CallerMemberName] string memberName = "", 
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // A null message is logged as the text "null" rather than skipped; ToString may still
            // throw for odd message objects.
            string messageStr = message?.ToString() ?? "null";
            // The field is read twice, so clearing it from another thread between check and call
            // can throw NullReferenceException; copying to a local avoids that.
            if (LogHandler != null)
            {
                LogHandler(caller, messageStr, LogLevel.Info, memberName, sourceFilePath, sourceLineNumber);
            }
            else
            {
                // Console fallback omits the caller object and the member name and keeps only the
                // file name and line.
                FallbackLog("LOG", messageStr, sourceFilePath, sourceLineNumber);
            }
        }

        /// <summary>
        /// Logs a warning message with the caller's name and line number.
        /// </summary>
        /// <param name="caller">The object instance that is logging the message.</param>
        /// <param name="message">The message content.</param>
        /// <param name="memberName">The name of the method or member that invoked the logging (automatically populated).</param>
        /// <param name="sourceFilePath">The path of the source file (automatically populated).</param>
        /// <param name="sourceLineNumber">The line number where logging occurred (automatically populated).</param>
        public static void LogWarning(object caller, object message, 
            [CallerMemberName] string memberName = "", 
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Same null handling as Log; only the level and the fallback tag differ.
            string messageStr = message?.ToString() ?? "null";
            if (LogHandler != null)
            {
                LogHandler(caller, messageStr, LogLevel.Warning, memberName, sourceFilePath, sourceLineNumber);
            }
            else
            {
                FallbackLog("WARN", messageStr, sourceFilePath, sourceLineNumber);
            }
        }

        /// <summary>
        /// Logs an error message with the caller's name and line number.
        /// </summary>
        /// <param name="caller">The object instance that is logging the message.</param>
        /// <param name="message">The message content.</param>
        /// <param name="memberName">The name of the method or member that invoked the logging (automatically populated).</param>
        /// <param name="sourceFilePath">The path of the source file (automatically populated).</param>
        /// <param name="sourceLineNumber">The line number where logging occurred (automatically populated).</param>
        public static void LogError(object caller, object message, 
            [CallerMemberName] string memberName = "", 
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Same null handling as Log; the handler receives LogLevel.Error.
            string messageStr = message?.ToString() ?? "null";
            if (LogHandler != null)
            {
                LogHandler(caller, messageStr, LogLevel.Error, memberName, sourceFilePath, sourceLineNumber);
            }
            else
            {
                FallbackLog("ERROR", messageStr, sourceFilePath, sourceLineNumber);
            }
        }

        /// <summary>
        /// Logs a debug message with the caller's name and line number.
        /// </summary>
        /// <param name="caller">The object instance that is logging the message.</param>
        /// <param name="message">The message content.</param>
        /// <param name="memberName">The name of the method or member that invoked the logging (automatically populated).</param>
        /// <param name="sourceFilePath">The path of the source file (automatically populated).</param>
        /// <param name="sourceLineNumber">The line number where logging occurred (automatically populated).</param>
        public static void LogDebug(object caller, object message, 
            [CallerMemberName] string memberName = "", 
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Debug messages are never filtered here; any suppression by level is left to the
            // handler.
            string messageStr = message?.ToString() ?? "null";
            if (LogHandler != null)
            {
                LogHandler(caller, messageStr, LogLevel.Debug, memberName, sourceFilePath, sourceLineNumber);
            }
            else
            {
                FallbackLog("DEBUG", messageStr, sourceFilePath, sourceLineNumber);
            }
        }

        /// <summary>
        /// Logs an exception with the caller's name and line number.
        /// </summary>
        /// <param name="caller">The object instance that is logging the exception.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="memberName">The name of the method or member that invoked the logging (automatically populated).</param>
        /// <param name="sourceFilePath">The path of the source file (automatically populated).</param>
        /// <param name="sourceLineNumber">The line number where logging occurred (automatically populated).</param>
        public static void LogException(object caller, Exception exception, 
            [CallerMemberName] string memberName = "", 
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Only the type name and message are kept; stack trace and inner exceptions are
            // dropped. A null exception gives "Exception: Unknown: No message".
            string messageStr = $"Exception: {exception?.GetType().Name ?? "Unknown"}: {exception?.Message ?? "No message"}";
            if (LogHandler != null)
            {
                // Exceptions reach the handler as ordinary Error entries, indistinguishable from
                // LogError by level.
                LogHandler(caller, messageStr, LogLevel.Error, memberName, sourceFilePath, sourceLineNumber);
            }
            else
            {
                // Only the console output carries the separate EXCEPTION tag.
                FallbackLog("EXCEPTION", messageStr, sourceFilePath, sourceLineNumber);
            }
        }

        /// <summary>
        /// Fallback logging when no handler is attached.
        /// </summary>
        private static void FallbackLog(string level, string message, string sourceFilePath, int lineNumber)
        {
            // Empty path, e.g. when an explicit "" is passed, prints "?"; otherwise only the file
            // name, such as "[WARN] [Game.cs:42] text".
            string fileName = string.IsNullOrEmpty(sourceFilePath) ? "?" : Path.GetFileName(sourceFilePath);
            Console.WriteLine($"[{level}] [{fileName}:{lineNumber}] {message}");
        }
    }
}
