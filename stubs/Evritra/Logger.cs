// Stand-in for the maker's logging library (Evritra.Tools.Logging), with only the members that
// EvritraQualityStatsServices calls. It writes through NLog: messages at or above the severity
// given to Setup go to the logger "Evritra.QualityStats" and, once LogDirectory is set, to the
// error log file in that folder.
namespace Evritra.Tools.Logging
{
    using System;
    using System.IO;
    using NLog;
    using NLog.Config;
    using NLog.Targets;

    public static class Logger
    {
        private static readonly NLog.Logger log = LogManager.GetLogger("Evritra.QualityStats");
        private static readonly object sync = new object();
        private static LogSeverity minimumSeverity = LogSeverity.Error;
        private static string logFileName = "QualityStats.log";
        private static FileTarget fileTarget;

        public enum LogSeverity
        {
            Information = 0,
            Error = 1
        }

        public static bool IsLoggingEnabled { get; set; }

        /// <summary>
        /// The folder of the error log file. Setting it points the file target there.
        /// </summary>
        public static string LogDirectory
        {
            set
            {
                lock (sync)
                {
                    LoggingConfiguration config = LogManager.Configuration ?? new LoggingConfiguration();
                    if (fileTarget == null)
                    {
                        fileTarget = new FileTarget("EvritraQualityStatsFile");
                        config.AddTarget(fileTarget);
                        config.AddRule(LogLevel.Trace, LogLevel.Fatal, fileTarget, log.Name);
                    }
                    fileTarget.FileName = Path.Combine(value, logFileName);
                    LogManager.Configuration = config;
                }
            }
        }

        public static void Setup(LogSeverity severity, string fileName)
        {
            minimumSeverity = severity;
            logFileName = fileName;
        }

        public static void Log(LogSeverity severity, string format, params object[] args)
        {
            if (IsLoggingEnabled && severity >= minimumSeverity)
            {
                log.Log(severity == LogSeverity.Error ? LogLevel.Error : LogLevel.Info, format, args);
            }
        }

        public static void Log(Exception ex, string message)
        {
            if (IsLoggingEnabled)
            {
                log.Error(ex, message);
            }
        }
    }
}
