using System;
using System.IO;
using Dorsatix.Core.Configuration;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Log categories. The upper bits are the user-defined message types of the runtime, which are
    /// cast into this enum by number.
    /// </summary>
    [Flags]
    public enum LogMessageTypes : ushort
    {
        Debug = 0x0001,
        Information = 0x0002,
        Error = 0x0004,
        Sql = 0x0008,
        IDOTrace = 0x0010,
        SupportWarning = 0x0020,
        Verbose = 0x0040,
        UserDefined0 = 0x1000,
        UserDefined1 = 0x2000,
        UserDefined2 = 0x4000,
        UserDefined3 = 0x8000,
    }

    [Flags]
    public enum LogOptions
    {
        None = 0,
        MultiUser = 1,
    }

    /// <summary>
    /// Process-wide log: appends one line per message to the log file named in the configuration
    /// file. Nothing is written before Start, or when no log file is named.
    /// </summary>
    public static class MGLog
    {
        private static readonly object logLock = new object();
        private static string logFile;
        private static LogOptions options;

        public static void Start(LogOptions logOptions)
        {
            DorsatixConfigs configs = DorsatixConfigs.FindAndLoad();
            lock (logLock)
            {
                options = logOptions;
                logFile = (configs == null || string.IsNullOrEmpty(configs.LogFile)) ? null : Path.GetFullPath(configs.LogFile);
            }
        }

        public static void LogMessage(string source, LogMessageTypes type, string message)
        {
            lock (logLock)
            {
                if (logFile == null)
                    return;
                string process = (options & LogOptions.MultiUser) == LogOptions.MultiUser ? " [" + Environment.ProcessId + "]" : string.Empty;
                File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}{1} {2} {3}: {4}{5}",
                    DateTime.Now, process, type, source, message, Environment.NewLine));
            }
        }

        public static void LogMessage(string source, LogMessageTypes type, string format, params object[] args)
        {
            LogMessage(source, type, string.Format(format, args));
        }
    }
}
