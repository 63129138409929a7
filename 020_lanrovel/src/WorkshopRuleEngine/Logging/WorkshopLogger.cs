using lanrovel.plugins.interfaces;
using System.Collections.Generic;

namespace WorkshopRuleEngine.Logging
{
    // File-level record of a registered C# source file; created once per
    // file, captures the plugin group it belongs to and the plugin player
    // index it logs to.
    internal class WorkshopFileRecord
    {
        public string GroupName { get; }
        public string FileName { get; }
        public int PlayerIndex { get; }
        public ISystemUtils SystemUtils { get; }
        public WorkshopLogger.LogLevel CurrentLevel { get; set; }

        public WorkshopFileRecord(string groupName, string fileName, int playerIndex, ISystemUtils systemUtils)
        {
            GroupName = groupName;
            FileName = fileName;
            PlayerIndex = playerIndex;
            SystemUtils = systemUtils;
            // The level is taken from the group at construction; SetGroupLevel and CreateGroup
            // later refresh it.
            CurrentLevel = WorkshopLogger.GetGroupLevel(groupName);
            // Registration happens in the constructor, so every record becomes visible to group
            // level updates.
            WorkshopLogger.RegisterFileRecord(this);
        }

        public string GetPlayerName() => $"player-{PlayerIndex}";

        public bool ShouldLog(WorkshopLogger.LogLevel messageLevel)
        {
            return WorkshopLogger.ShouldLog(this, messageLevel);
        }
    }

    // Central logging controller for C# plugin files.
    internal static class WorkshopLogger
    {
        // Plugin-group -> log-level table.
        private static readonly Dictionary<string, LogLevel> groupLevels = new Dictionary<string, LogLevel>
        {
            { "WorkshopRuleEngine", LogLevel.Debug },
            { "EditCommands", LogLevel.Debug },
            { "GameState", LogLevel.Info },
            { "Moves", LogLevel.Info },
            { "Server", LogLevel.Warning }
        };

        // File -> log-level override.
        private static readonly Dictionary<string, LogLevel> fileOverrides = new Dictionary<string, LogLevel>();

        // Tracked file records.
        private static readonly List<WorkshopFileRecord> registeredFiles = new List<WorkshopFileRecord>();

        // Global kill-switch.
        public static bool GlobalLoggingEnabled = true;

        /// <summary>
        /// Higher values are more verbose; a message is shown when its level is at or below the
        /// effective level, so None suppresses everything.
        /// </summary>
        public enum LogLevel
        {
            None = 0,
            Error = 1,
            Warning = 2,
            Info = 3,
            Debug = 4
        }

        // Create a new plugin group.
        public static void CreateGroup(string groupName, LogLevel defaultLevel)
        {
            groupLevels[groupName] = defaultLevel;
            UpdateRegisteredFiles(groupName);
        }

        // Retrieve the log level of a group.
        public static LogLevel GetGroupLevel(string groupName)
        {
            // Groups that were never created fall back to Warning.
            return groupLevels.TryGetValue(groupName, out var level) ? level : LogLevel.Warning;
        }

        // Modify a group's log level (refreshes all registered files in that group).
        public static void SetGroupLevel(string groupName, LogLevel level)
        {
            groupLevels[groupName] = level;
            UpdateRegisteredFiles(groupName);
        }

        // Set a file to a specific log level (ignores the group default).
        public static void SetFileLevel(string fileName, LogLevel level)
        {
            // Overrides are keyed by file name only, so files with the same name in different
            // groups share one override.
            fileOverrides[fileName] = level;
        }

        // Propagate the current group level to every registered file of that group.
        private static void UpdateRegisteredFiles(string groupName)
        {
            foreach (var file in registeredFiles)
            {
                if (file.GroupName == groupName)
                {
                    file.CurrentLevel = GetGroupLevel(groupName);
                }
            }
        }

        // Record a file once.
        public static void RegisterFileRecord(WorkshopFileRecord fileRecord)
        {
            // Uses reference equality, so only the same record instance is deduplicated, not a
            // second record for the same file.
            if (!registeredFiles.Contains(fileRecord))
            {
                registeredFiles.Add(fileRecord);
            }
        }

        // Print a Debug-level message.
        public static void Log(WorkshopMethodRecord methodRecord, string message)
        {
            if (ShouldLog(methodRecord.FileRecord, LogLevel.Debug))
            {
                string fullMessage = methodRecord.GetLogHeader() + " " + message;
                methodRecord.FileRecord.SystemUtils.consolePrint(fullMessage, 2); // 2 = Debug
            }
        }

        // Print an Info-level message.
        public static void LogInfo(WorkshopMethodRecord methodRecord, string message)
        {
            if (ShouldLog(methodRecord.FileRecord, LogLevel.Info))
            {
                string fullMessage = methodRecord.GetLogHeader() + " " + message;
                // Info messages go out on the same console channel as Debug messages.
                methodRecord.FileRecord.SystemUtils.consolePrint(fullMessage, 2); // 2 = Debug
            }
        }

        // Print a Warning-level message.
        public static void LogWarning(WorkshopMethodRecord methodRecord, string message)
        {
            if (ShouldLog(methodRecord.FileRecord, LogLevel.Warning))
            {
                string fullMessage = methodRecord.GetLogHeader() + " " + message;
                methodRecord.FileRecord.SystemUtils.consolePrint(fullMessage, 1); // 1 = Warning
            }
        }

        // Print an Error-level message.
        public static void LogError(WorkshopMethodRecord methodRecord, string message)
        {
            if (ShouldLog(methodRecord.FileRecord, LogLevel.Error))
            {
                string fullMessage = methodRecord.GetLogHeader() + " " + message;
                methodRecord.FileRecord.SystemUtils.consolePrint(fullMessage, 0); // 0 = Error
            }
        }

        // Decide whether the given message should be logged, taking the global
        // switch, per-file overrides and group levels into account.
        public static bool ShouldLog(WorkshopFileRecord fileRecord, LogLevel messageLevel)
        {
            if (!GlobalLoggingEnabled)
            {
                return false;
            }

            // File override takes precedence over the group default.
            if (fileOverrides.TryGetValue(fileRecord.FileName, out var fileLevel))
            {
                return messageLevel <= fileLevel;
            }

            // Fall back to the group level.
            var groupLevel = GetGroupLevel(fileRecord.GroupName);
            return messageLevel <= groupLevel;
        }
    }

    // Method-level record; created once per C# method so it can attribute
    // messages to the enclosing file.
    internal class WorkshopMethodRecord
    {
        public WorkshopFileRecord FileRecord { get; }
        public string MethodName { get; }

        public WorkshopMethodRecord(WorkshopFileRecord fileRecord, string methodName)
        {
            FileRecord = fileRecord;
            MethodName = methodName;
        }

        // Whether a message at the given level would be logged for this method's file.
        public bool ShouldLog(WorkshopLogger.LogLevel messageLevel)
        {
            return FileRecord.ShouldLog(messageLevel);
        }

        // Compose the standardized log-line prefix.
        public string GetLogHeader()
        {
            return $"[{FileRecord.FileName}] {MethodName} {FileRecord.GetPlayerName()}";
        }
    }
}
