/*
 * Collects the string names the library relies on: registry key and value names for reading the
 * Windows version, event attribute names, report key names, the data folder and log file names,
 * plus one validation message and the SDK version. All are constants except the system data folder
 * path, which needs a value known only at run time.
 */
namespace Evritra.QualityStats.Services
{
    using System;
    using System.IO;

    /// <summary>
    /// Names of keys, registry values, folders and files that the library uses.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The trailing backslash lets it be joined directly in front of a subkey: with
        /// OSVersionKey it gives HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
        /// </summary>
        public const string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        public const string OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public const string OSProductName = "ProductName";
        public const string CurrentMajorVersionNumber = "CurrentMajorVersionNumber";
        public const string CurrentMinorVersionNumber = "CurrentMinorVersionNumber";
        public const string CurrentBuildNumber = "CurrentBuildNumber";
        public const string CurrentVersion = "CurrentVersion";

        public const string EventName = "EventName";
        public const string EventCategory = "EventCategory";
        public const string EventSubCategory = "EventSubCategory";
        public const string EventPriority = "EventPriority";
        public const string EventCount = "EventCount";
        public const string EventTime = "EventTime";
        public const string EventEndTime = "EventEndTime";

        public const string events = "events";
        public const string priority = "priority";
        public const string eVarBase = "eVar";

        public const string EvritraDataFolder = "Evritra";
        public const string QualityStatsDataFolder = "QualityStats";
        public const string ErrorLogFileName = "QualityStatsErrors.log";
        /// <summary>
        /// Static readonly, not const, because the folder is looked up from the environment once,
        /// at type initialization; with CommonApplicationData at C:\ProgramData the result is
        /// C:\ProgramData\Evritra.
        /// </summary>
        public static readonly string SystemDataFolderRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), EvritraDataFolder);

        /// <summary>
        /// OtherString and UnknownString are fallback labels for values that could not be placed or
        /// read.
        /// </summary>
        public const string OtherString = "Other";
        public const string UnknownString = "Unknown";

        public static class ADConstants
        {
            public const string ReportUsageStatistics = "ReportUsageStatistics";
        }
    }

    internal static class ErrorMessages
    {
        /// <summary>
        /// Names the three inputs that must be non-empty.
        /// </summary>
        public const string RequiredFieldIsEmpty = "appName, appVersion and appID are required";
    }

    internal static class VersionInfo
    {
        public const string Sdk = "1.2.0";
    }
}
