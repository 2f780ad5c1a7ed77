/*
 * Decides whether usage data may be collected for an application, and supplies setting values, by
 * combining policy values from ActiveDirectoryAblenessChecker with a subscription XML file cached
 * in a local folder. For a named setting, a policy value takes precedence over the file; the app's
 * own entry in the file then gates collection through its ReportUsageStatistics flag.
 * DownloadSubscriptionFile refreshes the cached file on a day-based schedule or when the file
 * fails the trust check, and deletes a download that comes back untrusted. The file is parsed
 * lazily, at most once per instance, under a lock, and only if it passes the trust check.
 */
namespace Evritra.QualityStats.Services.SubscriptionCache
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    using CoreTypes;
    using Evritra.Tools.Logging;
    using ActiveDirectory;
    using FileDownloader;

    internal sealed class SubscriptionManager : ISubscriptionManager
    {
        static readonly string ProdSubscriptionFileUrl = "https://downloads.example/enm/qualitystats/config/subscription-1.2.xml";

        static readonly string TestSubscriptionFileUrl = "https://downloads.example/enm/qualitystats/test/subscription-1.2.xml";

        /// <summary>
        /// Fallbacks used when the file gives no value: 30 minutes of inactivity, 1440 minutes (24
        /// hours) of total session length, and 1 day between downloads.
        /// </summary>
        private const int defaultMaxMinutesBetweenPosts = 30;
       
        private const int defaultMaxMinutesForSession = 1440;

        private const int defaultDaysBetweenSubscriptionDownloads = 1;

        private const string xmlFileName = "subscription-1.2.xml";

        private readonly string _subscriptionFileCacheLocation;

        private readonly string _subscriptionFile;

        /// <summary>
        /// Parsed file, kept once loaded and never reset; a later download does not change what
        /// this instance has read.
        /// </summary>
        private QualityStatsSubscription _subscription;
        
        /// <summary>
        /// Guards the check-and-load of _subscription so concurrent callers parse the file only
        /// once.
        /// </summary>
        object _lock = new object();

        public SubscriptionManager(string fileLocation)
        {
            if (string.IsNullOrEmpty(fileLocation))
            {
                throw new ArgumentNullException(fileLocation);
            }

            _subscriptionFileCacheLocation = fileLocation;
            // Full path of the cached file: the given folder combined with xmlFileName.
            _subscriptionFile = GetSubscriptionFileName();
        }

        public bool SubscriptionFileLoaded
        {
            get { return (_subscription != null); }
        }

        public SettingReason DataCollectionGetLocation(string appId, string settingName)
        {
            // NotSet is returned when the name is empty, when the file cannot be loaded, or when
            // the file has no entry for the name, and in that last case the app is not checked.
            SettingReason settingReason = SettingReason.NotSet;

            if (string.IsNullOrEmpty(settingName) == false)
            {
                var adresult = ActiveDirectoryAblenessChecker.GetSettingValue(settingName);

                if (adresult.Value == ActiveDirectoryResults.NotSet)
                {
                    var subscription = DeserializeSubscriptionFile();

                    if (subscription != null && subscription.Settings != null)
                    {
                        var setting = subscription.Settings.FirstOrDefault(x => x.Key.Equals(settingName, StringComparison.OrdinalIgnoreCase));

                        if (setting != null && string.IsNullOrEmpty(setting.Key) == false)
                        {
                            // A file value of "false", or an app not enabled in the file, gives
                            // DisabledBySubscription; any other value leaves NotSet rather than an
                            // enabled reason.
                            if ((setting.KeyValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                                || (CollectionEnabledByEvritra(appId) == false))
                            {
                                settingReason = SettingReason.DisabledBySubscription;
                            }
                        }
                    }
                }
                else
                {
                    // The policy result is matched by its enum name; any value other than one
                    // named Enabled counts as disabled by policy.
                    if (adresult.Value.ToString().Equals("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        settingReason = SettingReason.EnabledByPolicy;
                    }
                    else
                    {
                        settingReason = SettingReason.DisabledByPolicy;
                    }
                }
            }

            return settingReason;
        }

        /// <summary>
        /// Returns true when any policy value exists, or when the file disables the setting or does
        /// not enable the app; returns false when the name is empty or the file is not loaded.
        /// </summary>
        public bool DataCollectionSetByAdminOrEvritra(string appId, string settingName)
        {
            bool setByAdminOrEvritra = false;

            if (string.IsNullOrEmpty(settingName) == false)
            {
                var adResults = ActiveDirectoryAblenessChecker.GetSettingValue(settingName);

                if (adResults.Value == ActiveDirectoryResults.NotSet)
                {
                    var subscription = DeserializeSubscriptionFile();

                    if (subscription != null && subscription.Settings != null)
                    {
                        var setting = subscription.Settings.FirstOrDefault(x => x.Key.Equals(settingName, StringComparison.OrdinalIgnoreCase));

                        if (setting != null && string.IsNullOrEmpty(setting.Key) == false)
                        {
                            if (setting.KeyValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                            {
                                setByAdminOrEvritra = true;
                            }
                            else
                            {
                                setByAdminOrEvritra = !CollectionEnabledByEvritra(appId);
                            }
                        }
                        else
                        {
                            // A setting missing from a loaded file still defers to the app's flag,
                            // whereas DataCollectionGetLocation returns NotSet in that case.
                            setByAdminOrEvritra = !CollectionEnabledByEvritra(appId);
                        }
                    }
                }
                else
                {
                    setByAdminOrEvritra = true;
                }
            }

            return setByAdminOrEvritra;
        }
        
        /// <summary>
        /// Returns the raw value: policy first, then the file's entry. The result is empty when the
        /// name is empty, policy has no value and the file is not loaded or lacks the name, or an
        /// exception occurs. Exceptions are logged and swallowed.
        /// </summary>
        public string GetSettingsValue(string settingName)
        {
            var settingValue = string.Empty;

            try
            {
                QualityStatsSubscription subscription = DeserializeSubscriptionFile();

                if (string.IsNullOrEmpty(settingName) == false)
                {
                    var adResults = ActiveDirectoryAblenessChecker.GetSettingValue(settingName);

                    if (adResults.Value == ActiveDirectoryResults.NotSet)
                    {
                        var setting = subscription?.Settings?.FirstOrDefault(x => x.Key.Equals(settingName, StringComparison.OrdinalIgnoreCase));
                        if (setting != null && !string.IsNullOrEmpty(setting.Key))
                        {
                            settingValue = setting.KeyValue;
                        }
                    }
                    else
                    {
                        // The enum name is returned, and DataCollectionEnabled compares it with
                        // "Enabled" and "Disabled".
                        settingValue = adResults.Value.ToString();
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "settingName or _subscription is null or empty in {0}", MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in GetSettingsValue: {0}", e.Message);

            }

            return settingValue;
        }

        public uint GetDaysBetweenSubscriptionDownloads()
        {
            uint daysBetweenSubscriptionDownloads = defaultDaysBetweenSubscriptionDownloads;
            string settingsValue = GetSettingsValue("DaysBetweenSubscriptionDownload");

            if (string.IsNullOrEmpty(settingsValue) == false)
            {
                // TryParse writes 0 on failure, so a present but non-numeric value gives 0 rather
                // than the default of 1; only an empty value keeps the default.
                uint.TryParse(settingsValue, out daysBetweenSubscriptionDownloads);
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Information, "Unable to read DaysBetweenSubscriptionDownload in {0}", MethodBase.GetCurrentMethod().Name);
            }

            return daysBetweenSubscriptionDownloads;
        }

        public int GetMaxMinutesForSession()
        {
            int maxMinutesForSession = defaultMaxMinutesForSession;
            string settingsValue = GetSettingsValue("Session_MaxMinutesForSession");

            if (string.IsNullOrEmpty(settingsValue) == false)
            {
                // An unparsable value yields 0 here, not 1440, because TryParse overwrites the
                // default.
                int.TryParse(settingsValue, out maxMinutesForSession);
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Information, "Unable to read Session_MaxMinutesForSession in {0}", MethodBase.GetCurrentMethod().Name);
            }

            return maxMinutesForSession;
        }

        public int GetMaxMinutesBetweenPosts()
        {
            int maxMinutesBetweenPosts = defaultMaxMinutesBetweenPosts;
            string settingsValue = GetSettingsValue("Session_MaxMinutesBetweenPosts");

            if (string.IsNullOrEmpty(settingsValue) == false)
            {
                // Likewise, an unparsable value yields 0 minutes rather than 30.
                int.TryParse(settingsValue, out maxMinutesBetweenPosts);
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Information, "Unable to read Session_MaxMinutesBetweenPosts in {0}", MethodBase.GetCurrentMethod().Name);
            }

            return maxMinutesBetweenPosts;
        }
        
        /// <summary>
        /// Returns null when appId is empty or the file is not loaded, and an empty dictionary when
        /// the file lists no apps or does not list this one.
        /// </summary>
        public Dictionary<string, string> GetSettings(string appId)
        {
            Dictionary<string, string> settingsList = null;

            if (string.IsNullOrEmpty(appId) == false)
            {
                var subscription = DeserializeSubscriptionFile();

                if (subscription != null)
                {
                    settingsList = new Dictionary<string, string>();
                    
                    if(subscription.App != null)
                    {
                        // The app id match is case-sensitive here, unlike in
                        // CollectionEnabledByEvritra.
                        QualityStatsApp app = subscription.App.FirstOrDefault(x => x.AppId.Equals(appId));

                        if (app != null && app.Setting != null)
                        {
                            foreach (var setting in app.Setting)
                            {
                                // Dictionary.Add throws ArgumentException on a duplicate key
                                // within one app's settings, and this method does not catch it.
                                settingsList.Add(setting.Key, setting.KeyValue);
                            }
                        }
                        else
                        {
                            Logger.Log(Logger.LogSeverity.Information, "{0} or {0}.Settings not found in subscription file", appId);
                        }
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to deserialze subscription file in {0}", MethodBase.GetCurrentMethod().Name);
                }
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Information, "appId is null or empty");
            }

            return settingsList;
        }

        /// <summary>
        /// Both parts start as true, so collection stays enabled when either argument is empty or
        /// the setting has no value.
        /// </summary>
        public bool DataCollectionEnabled(string appId, string setting)
        {
            bool settingValue = true;
            bool collectionEnabledByEvritra = true;

            if (string.IsNullOrEmpty(setting) == false && string.IsNullOrEmpty(appId) == false)
            {
                var settingVal = GetSettingsValue(setting);

                if (string.IsNullOrEmpty(settingVal) == false)
                {
                    if (settingVal.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                    {
                        settingValue = false;
                    }
                    else if (settingVal.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        settingValue = true;
                    }
                    else
                    {
                        // Any other text goes to bool.TryParse: "true" and "false" parse in any
                        // case, and anything else, such as "yes", sets false.
                        bool.TryParse(settingVal, out settingValue);
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to get value for {0} in {1}", setting, MethodBase.GetCurrentMethod().Name);
                }

                collectionEnabledByEvritra = CollectionEnabledByEvritra(appId);
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Information, "appId or setting is null or empty in {0}", MethodBase.GetCurrentMethod().Name);
            }

            // Example: a setting of "Enabled" with the app's ReportUsageStatistics set to "False"
            // gives false; an unloaded file makes the app part true, so the setting alone decides.
            return (collectionEnabledByEvritra && settingValue);
        }

        public DownloadSubscriptionFileResult DownloadSubscriptionFile(uint MinDaysBetweenFileDownloads, ref DateTime lastModifiedDate, ref DateTime lastCheckedDate)
        {
            DownloadSubscriptionFileResult fileDownloadResult = DownloadSubscriptionFileResult.Success;

            try
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering SubscriptionManager.DownloadSubscriptionFile");

                // When this is true and the cached file is trusted, no download is attempted and
                // AlreadyAttemptedDownloadToday is returned.
                bool ignoreSchedule = SubscriptionFileDownloader.HaveWeAttemptedToDownloadTheFile(MinDaysBetweenFileDownloads, ref lastCheckedDate);
                // A missing file counts as untrusted here, which forces a download regardless of
                // the schedule.
                bool fileTrusted = SubscriptionFileDownloader.IsFileTrusted(_subscriptionFile, missingFileIsTrusted: false);

                if (!ignoreSchedule || !fileTrusted)
                {
                    // the file is not trusted, try to download again
                    if (!fileTrusted)
                    {
                        // Clearing the date means DownloadFile gets no prior modification date for
                        // a file that cannot be used.
                        lastModifiedDate = DateTime.MinValue;
                    }

                    string url = ProdSubscriptionFileUrl;
                    string outputLocation = _subscriptionFileCacheLocation;

                    // Both URLs name a file that is saved as xmlFileName in the cache folder, so
                    // switching servers does not change the local path.
                    if (SubscriptionFileDownloader.UseDevelopmentServer())
                    {
                        url = TestSubscriptionFileUrl;
                    }

                    fileDownloadResult = SubscriptionFileDownloader.DownloadFile(url, outputLocation, xmlFileName, ref lastModifiedDate);

                    Logger.Log(Logger.LogSeverity.Information, "Result from DownloadFile = {0}", fileDownloadResult.ToString());

                    if (fileDownloadResult == DownloadSubscriptionFileResult.Untrusted)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Subscription File not trusted");
                        // Removing the rejected file leaves DeserializeSubscriptionFile nothing to
                        // load, and Untrusted is still returned to the caller.
                        File.Delete(_subscriptionFile);
                    }
                    else if (fileDownloadResult != DownloadSubscriptionFileResult.Success && fileDownloadResult != DownloadSubscriptionFileResult.NotModified)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Error occurred while attempting to download subscription file");
                    }
                }
                else
                {
                    fileDownloadResult = DownloadSubscriptionFileResult.AlreadyAttemptedDownloadToday;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}", e.Source, e.TargetSite?.ToString());
                // Any exception, including one from the downloader or from File.Delete, is
                // reported as Failed.
                fileDownloadResult = DownloadSubscriptionFileResult.Failed;
            }

            return fileDownloadResult;
        }

        private QualityStatsSubscription DeserializeSubscriptionFile()
        {
            StreamReader reader = null;

            try
            {
                lock (_lock)
                {
                    //load the file if we need to
                    if (_subscription == null)
                    {
                        // An untrusted or missing file leaves _subscription null, so the next call
                        // checks again.
                        if (SubscriptionFileDownloader.IsFileTrusted(_subscriptionFile, missingFileIsTrusted: false))
                        {
                            XmlSerializer xml = new XmlSerializer(typeof(QualityStatsSubscription));

                            reader = new StreamReader(GetSubscriptionFileName());
                            _subscription = (QualityStatsSubscription)xml.Deserialize(reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown in LoadSubscriptionFile: {0}", e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            return _subscription;
        }

        private string GetSubscriptionFileName()
        {
            return Path.Combine(_subscriptionFileCacheLocation, xmlFileName);
        }

        /// <summary>
        /// Returns true when the file or its app list is unavailable, false when the app is not
        /// listed or its ReportUsageStatistics does not parse, and otherwise the parsed flag; the
        /// app id match ignores case.
        /// </summary>
        private bool CollectionEnabledByEvritra(string appId)
        {
            bool collectionEnabled = false;
            QualityStatsSubscription subscriptionFile = DeserializeSubscriptionFile();

            if (subscriptionFile != null && subscriptionFile.App != null)
            {
                var qualityStatsApp = subscriptionFile.App.FirstOrDefault(x => x.AppId.Equals(appId, StringComparison.OrdinalIgnoreCase));
            
                if (qualityStatsApp != null)
                {
                    bool.TryParse(qualityStatsApp.ReportUsageStatistics, out collectionEnabled);
                }
            }
            else
            {
                collectionEnabled = true;
                Logger.Log(Logger.LogSeverity.Information, "Unable to load Subscription file from {0}", MethodBase.GetCurrentMethod().Name);
            }

            return collectionEnabled;
        }
    }
}
