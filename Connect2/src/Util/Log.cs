/*
 * Configures NLog in code so that every logger writes Debug and higher to one daily UTF-8 file in
 * a log folder under local application data.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;
using System.Text;

namespace Connect2.Util
{
    /// <summary>
    /// Log configuration
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Each entry is timestamp|thread|LEVEL|short logger name|message. When an exception is
        /// attached, its full text and stack trace follow on a new line.
        /// </summary>
        private const string LogLayout = @"${longdate}|${threadid}|${level:uppercase=true}|${logger:shortName=true}|${message}${onexception:inner=${newline}${exception:format=tostring,stacktrace}}";
        #region Private Methods

        /// <summary>
        /// Call this before logging starts; until the configuration is assigned below, loggers have
        /// no file target.
        /// </summary>
        internal static void InitializeLogConfiguration()
        {
            LoggingConfiguration logConfig = new LoggingConfiguration();
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam\\Connect2\\Log");

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            var fileTarget = new FileTarget()
            {
                Layout = LogLayout,
                FileName = Path.Combine(logFolder, "connect2-client-${shortdate}.log"),
                Encoding = Encoding.UTF8// avoid loss symbol characters
            };

            // "*" matches every logger, so all classes log at Debug and above.
            var rule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            logConfig.LoggingRules.Add(rule);
            logConfig.AddTarget("file", fileTarget);

            LogManager.Configuration = logConfig;
        }
        #endregion
    }
}
