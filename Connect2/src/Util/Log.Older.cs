/*
 * Configures NLog in code. Every logger at Debug level and above writes to a per-day file under
 * LocalApplicationData\Evritra\Connect2\Log. Each line holds the time, thread id, upper-case
 * level, short logger name and message, plus exception text with stack trace when one is attached.
 */
using System;
using System.IO;
using System.Text;
using NLog.Config;
using NLog.Targets;

namespace Connect2.Util
{
    public static class Log
    {

        const string LogLayout =
        "${longdate}|${threadid}|${level:uppercase=true}|${logger:shortName=true}|${message}${onexception:inner=${newline}${exception:format=tostring,stacktrace}}";

        /// <summary>
        /// Initializes the log configuration.
        /// </summary>
        internal static void InitializeLogConfiguration()
        {
            var config = new LoggingConfiguration();

            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Evritra\Connect2\Log");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            var fileTarget = new FileTarget
            {
                Layout = LogLayout,
                FileName = Path.Combine(logDir, "connect2-client-${shortdate}.log"),
                Encoding = Encoding.UTF8
            };

            var rule = new LoggingRule("*", NLog.LogLevel.Debug, fileTarget);

            config.LoggingRules.Add(rule);
            config.AddTarget("file", fileTarget);

            // Assigning the configuration activates it and replaces any earlier one.
            NLog.LogManager.Configuration = config;
        }
    }
}
