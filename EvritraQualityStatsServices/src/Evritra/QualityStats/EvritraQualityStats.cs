/*
 * Records named usage events for one application and delivers each as a JSON document through two
 * JsonTransmitter instances. Events that can't be sent go to a per-repository text-file cache, and
 * that backlog is replayed later. The constructor sets up data folders, settings managers, the two
 * caches and two named mutexes shared by every instance with the same appName. Initialize, run
 * inline or on a BackgroundWorker, downloads the subscription file under the first mutex, then
 * creates the session and whichever transmitters the subscription enables. LogEvent and
 * LogEventWaited build one parameter dictionary and hand it to DoLogEvent. DoLogEvent checks
 * subscription and user opt-in, sends through LogJsonEvent and CreateJsonData, and drains the
 * cache through TransmitCache under the second mutex.
 */
namespace Evritra.QualityStats
{
    using Evritra.QualityStats.CoreTypes;
    using Evritra.QualityStats.Services;
    using Evritra.QualityStats.Services.EventOfflineCache;
    using Evritra.QualityStats.Services.FileAndDirectroryPermissions;
    using Evritra.QualityStats.Services.FileDownloader;
    using Evritra.QualityStats.Services.Json;
    using Evritra.QualityStats.Services.Settings;
    using Evritra.QualityStats.Services.SessionManagement;
    using Evritra.QualityStats.Services.SubscriptionCache;
    using Evritra.QualityStats.Services.SystemInfo;
    using Evritra.Tools.Logging;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Instance state is written and read on several threads: DoInitialize may run on a
    /// BackgroundWorker while DoLogEvent runs on others, and both touch _initialized,
    /// _applicationSession and the two transmitters. _threadPool is changed by the threads that
    /// start workers and by the completion handler.
    /// </summary>
    public sealed class EvritraQualityStats : IEvritraQualityStats
    {
        /// <summary>
        /// Machine-wide data folder, also used as the logger's directory; it gets modify rights for
        /// all users when this code creates it.
        /// </summary>
        private readonly string _qualityStatsSystemDataFolder;
        /// <summary>
        /// Per-user folder under LocalApplicationData; both offline caches keep their files here.
        /// </summary>
        private readonly string _qualityStatsUserDataFolder;
        private readonly ISystemSettingsManager _systemSettingsManager;
        private readonly IUserSettingsManager _userSettingsManager;
        /// <summary>
        /// Backlog of JSON strings for _ludpTransmitter; it is filled when a send fails and cleared
        /// when that repository is disabled or the user opts out.
        /// </summary>
        private readonly IEventCacheProvider _ludpOfflineCacheManager;
        /// <summary>
        /// Backlog of JSON strings for _googleTransmitter, handled in the same way as the ludp
        /// cache.
        /// </summary>
        private readonly IEventCacheProvider _googleOfflineCacheManager;
        private readonly ISubscriptionManager _subscriptionManager;
        /// <summary>
        /// Stays null until DoInitialize reaches its session step; CreateJsonData reads the session
        /// id from it, and ResetSession checks it for null first.
        /// </summary>
        private ApplicationSession _applicationSession;
        /// <summary>
        /// Set only when an initialization pass finishes with no error flags, so a failed pass is
        /// retried on the next Initialize, LogEvent or GetSettings call.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// TransmitCache pauses when the loop index is a multiple of this value. With 10, a
        /// 25-record backlog pauses after indices 20, 10 and 0.
        /// </summary>
        private const int PauseAfterRecords = 10;
        /// <summary>
        /// Milliseconds that Pause waits on threadKilledEvent; a Cancel during the wait ends it
        /// early.
        /// </summary>
        private const int PauseTime = 100;
        private const string LoggingToAdobeSubscriptionValue = "LogToAdobe";
        /// <summary>
        /// Subscription key that LoggingToRepository looks up to decide whether events go to
        /// _ludpTransmitter.
        /// </summary>
        private const string LoggingToLUDPSubscriptionValue = "LogToLUDP";
        /// <summary>
        /// Subscription key that LoggingToRepository looks up to decide whether events go to
        /// _googleTransmitter.
        /// </summary>
        private const string LoggingToGoogleSubscriptionValue = "LogToGoogle";
        /// <summary>
        /// The static handles are replaced by each constructor call with a handle to the mutex
        /// named for that call's appName. Any process in the same session that builds the same name
        /// shares the lock.
        /// </summary>
        private static Mutex _TransmitCacheLock;
        /// <summary>
        /// Serializes DoInitialize across threads and processes; unlike the transmit lock, it is
        /// waited on without a timeout.
        /// </summary>
        private static Mutex _InitializeLock;
        private const string InitializeGuid = "7A62E6A1-AC1C-444B-92E5-4D9444AD330C";
        private const string TransmitCacheGuid = "135CC0D7-9FAF-48C6-986C-9F6998A0955E";
        /// <summary>
        /// Workers started by ThreadedInitialize and ThreadedLogEvent. Each is added before it
        /// starts and removed by backgroundWorker_RunWorkerCompleted, so Cancel sees the workers
        /// still running or queued.
        /// </summary>
        private readonly List<BackgroundWorker> _threadPool;

        //Use JSON Transmitter instead of repo3
        private JsonTransmitter _googleTransmitter;
        /// <summary>
        /// Used by InitializeJsonTransmitter when the subscription settings have no non-blank value
        /// under GoogleUrlKey.
        /// </summary>
        private const string DefaultGoogleUrl = "https://ingest-service.example/ingest_handler/1.0";
        /// <summary>
        /// Looked up case-insensitively among the app's subscription settings to override
        /// DefaultGoogleUrl.
        /// </summary>
        private const string GoogleUrlKey = "GoogleUrl";

        private JsonTransmitter _ludpTransmitter;
        /// <summary>
        /// Used by InitializeJsonTransmitter when the subscription settings have no non-blank value
        /// under LudpUrlKey.
        /// </summary>
        private const string DefaultLudpUrl = "https://events-collector.example/JsonEvents"; 
        private const string LudpUrlKey = "LudpUrl";

        /// <summary>
        /// The two TextFileCache instances share the same folder and appName and are told apart
        /// only by these prefixes. Changing one would stop reading an existing backlog.
        /// </summary>
        private readonly string LudpTransmitterPrefix = "repo2_";
        private readonly string GoogleTransmitterPrefix = "repo3_";

        /// <summary>
        /// Replaced in the constructor by the offset of that moment; every timestamp this instance
        /// writes reuses it.
        /// </summary>
        private string _currentTimeZoneOffset = "00:00:00";
        private string _serialNumber;
        /// <summary>
        /// Lives only in memory; GetOptInSettingLocation uses it to tell a user choice made on this
        /// instance from a setting never made.
        /// </summary>
        private bool _userChangedSetting;
        private string _mtm;
        private string _brand;
        private string _subbrand;
        private string _family;
        /// <summary>
        /// An AutoResetEvent: a Set with no waiter stays signalled until the next Pause consumes
        /// it, and that Pause then returns true at once.
        /// </summary>
        private AutoResetEvent threadKilledEvent = new AutoResetEvent(false);

        /// <summary>
        /// Only appName, appVersion and appID are checked; installFolder goes straight into
        /// Path.Combine, which throws for a null segment.
        /// </summary>
        public EvritraQualityStats(string appName, string appVersion, string installFolder, string appID, string appDeliveryChannel = null, bool debug = false)
        {
            this.AppDeliveryChannel = appDeliveryChannel;
            this.Debug = debug;
            SystemInfo info = new SystemInfo(true);
            Logger.LogSeverity notifyPriority = Logger.LogSeverity.Error;
            bool createdNew = false;
            MutexSecurity mSec = new MutexSecurity();
            // An empty or null appName, appVersion or appID stops construction before any mutex,
            // folder or logger is created.
            if (string.IsNullOrEmpty(appName) || (string.IsNullOrEmpty(appVersion) || string.IsNullOrEmpty(appID)))
            {
                throw new ArgumentNullException(ErrorMessages.RequiredFieldIsEmpty);
            }

           
            
            // Grants the well-known Everyone SID full control, so processes running under other
            // accounts can open and wait on the same named mutexes.
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            mSec.AddAccessRule(rule);

            // The name is the fixed identifier, a hyphen and the appName, so separate applications
            // get separate locks while every instance of one application shares them.
            _InitializeLock = new Mutex(false, InitializeGuid + "-" + appName, out createdNew, mSec);
            _TransmitCacheLock = new Mutex(false, TransmitCacheGuid + "-" + appName, out createdNew, mSec);



            // Debug lowers the logger threshold from Error to Information, so the many Information
            // entries in this class are written only in debug mode.
            if (debug)
            {
                notifyPriority = Logger.LogSeverity.Information;
            }
            // Captured once per instance; a later change of the local offset, such as a
            // daylight-saving switch, is not picked up by GetDateTimeNow.
            this._currentTimeZoneOffset = GetCurrentTimeZoneOffset();
            // The system folder is built as SystemDataFolderRoot, then installFolder, then
            // QualityStatsDataFolder; the user folder follows the same pattern under
            // LocalApplicationData and EvritraDataFolder.
            this._qualityStatsSystemDataFolder = Path.Combine(Constants.SystemDataFolderRoot, installFolder, Constants.QualityStatsDataFolder);
            this._qualityStatsUserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.EvritraDataFolder, installFolder, Constants.QualityStatsDataFolder);
            this.AppName = appName;
            this.AppVersion = appVersion;
            this.AppID = appID;
            this.Mtm = info.modelNumber;
            this.Brand = info.brand;
            this.SubBrand = info.subbrand;
            this.Family = info.family;
            this.Country = info.country;
            this.Locale = info.locale;
            this._serialNumber = info.serialNumber;
            this._systemSettingsManager = new SystemSettingsManager(appName, this._qualityStatsSystemDataFolder);
            this._userSettingsManager = new UserSettingsManager(appName, this._qualityStatsUserDataFolder);
            this._subscriptionManager = new SubscriptionManager(this._qualityStatsSystemDataFolder);
            // The ludp and google caches are built with identical arguments except the file
            // prefix.
            this._ludpOfflineCacheManager = new TextFileCache(appName, this._qualityStatsUserDataFolder, LudpTransmitterPrefix, 10000000L);
            this._googleOfflineCacheManager = new TextFileCache(appName, this._qualityStatsUserDataFolder, GoogleTransmitterPrefix, 10000000L);

            this._threadPool = new List<BackgroundWorker>();
            // The logger is configured globally through static members, so the most recently
            // constructed instance decides the severity and log directory.
            Logger.Setup(notifyPriority, Constants.ErrorLogFileName);
            Logger.LogDirectory = this._qualityStatsSystemDataFolder;
            Logger.IsLoggingEnabled = true;
            // Permissions are widened only when this call creates the folder; an existing folder
            // keeps whatever access it already has.
            if (!Directory.Exists(this._qualityStatsSystemDataFolder))
            {
                Directory.CreateDirectory(this._qualityStatsSystemDataFolder);
                PermissionManager.SetDirectoryModifyByAll(this._qualityStatsSystemDataFolder);
            }
            if (!Directory.Exists(this._qualityStatsUserDataFolder))
            {
                Directory.CreateDirectory(this._qualityStatsUserDataFolder);
            }
        }

        /// <summary>
        /// Static, so it can be called before any instance exists. It returns false when the user's
        /// two-letter country code is in OptOutCountryList and true otherwise.
        /// </summary>
        public static bool GetDefaultOptInState()
        {
            bool defaultOptInState = true;
            string region = CountryInfo.GetUsersTwoLetterCountryCode();
            // The match ignores case, so a region of "DE" matches "de" and gives false. No match
            // makes FirstOrDefault return null, which keeps the default of true.
            if (!string.IsNullOrEmpty(OptOutCountryList.FirstOrDefault((x => x.Equals(region, StringComparison.OrdinalIgnoreCase)))))
            {
                defaultOptInState = false;
            }
            return defaultOptInState;
        }

        /// <summary>
        /// Runs Initialize synchronously; any error flag, such as 1 when the subscription download
        /// failed, skips flushing and returns false.
        /// </summary>
        public bool FlushCache()
        {
            bool transmitResult = false;
            try
            {
                if (this.Initialize(false) == 0)
                {
                    // A null worker means TransmitCache can't see a cancellation request, but its
                    // Pause still ends on threadKilledEvent.
                    bool gResult = this.TransmitCache(null, _googleOfflineCacheManager, _googleTransmitter);
                    bool ludpResult = this.TransmitCache(null, _ludpOfflineCacheManager, _ludpTransmitter);

                    // Both caches are flushed before the results are combined, so a failure in the
                    // first does not skip the second; the result is true only when both report
                    // success.
                    transmitResult = gResult && ludpResult;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in FlushCache: {0}", ex.Message);
            }
            return transmitResult;
        }

        /// <summary>
        /// True when either repository's cache holds data. An exception from a cache provider is
        /// logged and reported as false.
        /// </summary>
        public bool DoesCacheContainData()
        {
            bool containsData = false;
            try
            {
                containsData = _googleOfflineCacheManager.CacheHasData || _ludpOfflineCacheManager.CacheHasData;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in DoesCacheContainData: {0}", ex.Message);
            }
            return containsData;
        }

        /// <summary>
        /// Threaded mode only queues the work and returns 0 straight away, so the caller learns
        /// nothing about failures. Inline mode returns DoInitialize's error flags, and an exception
        /// here also gives 0.
        /// </summary>
        public int Initialize(bool threaded = false)
        {
            int initialize = 0;
            try
            {
                if (!threaded)
                {
                    initialize = this.DoInitialize();
                    return initialize;
                }
                this.ThreadedInitialize();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception thrown in Initialize: {0}", ex.Message);
            }
            return initialize;
        }

        /// <summary>
        /// Runs the whole send on the caller's thread and returns its status. An empty eventName
        /// logs an error and returns the initial value, Cached, even though nothing was cached.
        /// </summary>
        public LogEventStatus LogEventWaited(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.Normal)
        {
            LogEventStatus result = LogEventStatus.Cached;
            
            Logger.Log(Logger.LogSeverity.Information, "Logging event{0}", eventName);
            try
            {
                if (!string.IsNullOrEmpty(eventName))
                {
                    // Reserved keys are written first and the caller's entries afterwards, so a
                    // caller key equal to Constants.EventName or one of the other reserved names
                    // replaces the value set here.
                    Dictionary<string, string> parms = new Dictionary<string, string>();
                    parms[Constants.EventName] = eventName;
                    parms[Constants.EventCategory] = eventCategory;
                    parms[Constants.EventSubCategory] = eventSubCategory;
                    parms[Constants.EventPriority] = priority.ToString();
                    if (eventParms != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in eventParms)
                        {
                            parms[kvp.Key] = kvp.Value;
                        }
                    }
                    // Both flags are true; the third argument becomes UseNewFormat, which selects
                    // the reserved-key branch of CreateJsonData.
                    BackgroundWorkerParameters bParms = new BackgroundWorkerParameters(parms, true, true);
                    // A null worker tells DoLogEvent and TransmitCache there is no cancellation to
                    // check.
                    result = DoLogEvent(null, bParms);

                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "eventName is not set in LogEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Fire-and-forget form of LogEventWaited. It builds the same dictionary, but the send runs
        /// on a BackgroundWorker and no status comes back.
        /// </summary>
        public void LogEvent(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.Normal)
        {
            Logger.Log(Logger.LogSeverity.Information, "Logging event{0}", eventName);
            try
            {
                if (!string.IsNullOrEmpty(eventName))
                {
                    Dictionary<string, string> parms = new Dictionary<string, string>();
                    parms[Constants.EventName] = eventName;
                    parms[Constants.EventCategory] = eventCategory;
                    parms[Constants.EventSubCategory] = eventSubCategory;
                    parms[Constants.EventPriority] = priority.ToString();
                    if (eventParms != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in eventParms)
                        {
                            parms[kvp.Key] = kvp.Value;
                        }
                    }
                    // Returns once the worker is queued; initialization, sending and cache replay
                    // all happen on the worker.
                    this.ThreadedLogEvent(parms, true, true);
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "eventName is not set in LogEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
        }
        /// <summary>
        /// Cancels the current log pending threads.
        /// </summary>
        public void Cancel()
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}, {1} Threads need killing", "Cancel", _threadPool.Count);
            // CancelAsync only sets CancellationPending. A worker stops early only at the check
            // inside TransmitCache's loop, and a live send already in progress finishes first.
            if (_threadPool.Any())
            {
                foreach (BackgroundWorker worker in _threadPool)
                {
                    worker.CancelAsync();
                }
            }
            //Signal an event to let waiters know to wake up
            if (threadKilledEvent != null)
            {
                // Wakes a Pause in progress. If no worker is pausing, the event stays set and
                // makes the next Pause in any worker end at once.
                threadKilledEvent.Set();
            }
        }

        /// <summary>
        /// Does nothing before DoInitialize has created the session.
        /// </summary>
        public void ResetSession()
        {
            if (_applicationSession != null)
            {
                _applicationSession.ResetSession();
            }
        }

        /// <summary>
        /// May block while it initializes synchronously. It returns the subscription settings for
        /// AppID, or an empty dictionary when there is no subscription manager.
        /// </summary>
        public Dictionary<string, string> GetSettings()
        {
            Dictionary<string, string> records = new Dictionary<string, string>();
            if (!_initialized)
            {
                Initialize();
            }

            if (_subscriptionManager != null)
            {
                records = this._subscriptionManager.GetSettings(this.AppID);
            }

            return records;
        }

        /// <summary>
        /// Marks the choice as made by the user for GetOptInSettingLocation. Opting out also clears
        /// both caches, so events already queued are never sent.
        /// </summary>
        public void SetUserOptInState(bool optedIn)
        {
            this._userChangedSetting = true;
            this._userSettingsManager.UserOptedIn = optedIn;
            if (!optedIn)
            {
                this._ludpOfflineCacheManager.ClearCache();
                this._googleOfflineCacheManager.ClearCache();
            }
        }

        /// <summary>
        /// The same two conditions DoLogEvent checks before sending: the subscription must allow
        /// usage statistics for AppID and the user must be opted in.
        /// </summary>
        public bool AreMetricsEnabled()
        {
            return (this._subscriptionManager.DataCollectionEnabled(this.AppID, Constants.ADConstants.ReportUsageStatistics) && this._userSettingsManager.UserOptedIn);
        }

        /// <summary>
        /// A location set by the subscription always wins. Only when it is NotSet and the user
        /// changed the setting on this instance is the user's current choice reported.
        /// </summary>
        public SettingReason GetOptInSettingLocation()
        {
            SettingReason settingLocation = this._subscriptionManager.DataCollectionGetLocation(this.AppID, Constants.ADConstants.ReportUsageStatistics);
            if ((settingLocation == SettingReason.NotSet) && this._userChangedSetting)
            {
                if (this._userSettingsManager.UserOptedIn)
                {
                    return SettingReason.EnabledByUserSetting;
                }
                return SettingReason.DisabledByUserSetting;
            }
            return settingLocation;
        }

        /// <summary>
        /// The user may change the setting unless the subscription manager reports it as fixed by
        /// an admin or by Evritra.
        /// </summary>
        public bool CanUserChangeOptinSetting()
        {
            return (!this._subscriptionManager.DataCollectionSetByAdminOrEvritra(this.AppID, Constants.ADConstants.ReportUsageStatistics));
        }

        /// <summary>
        /// Wraps DoInitialize in a BackgroundWorker that is registered in _threadPool so Cancel can
        /// reach it. Its completion handler removes it from the pool again.
        /// </summary>
        private void ThreadedInitialize()
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "ThreadedInitialize");
            try
            {
                BackgroundWorker backgroundInitializer = new BackgroundWorker();
                backgroundInitializer.WorkerSupportsCancellation = true;
                backgroundInitializer.DoWork += new DoWorkEventHandler(this.backgroundInitializer_DoWork);
                backgroundInitializer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
                this._threadPool.Add(backgroundInitializer);

                backgroundInitializer.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in " + ex.Source, ex.TargetSite.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread; the error flags that DoInitialize returns are dropped here.
        /// </summary>
        private void backgroundInitializer_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "backgroundTransmitter_DoWork");
            try
            {
                this.DoInitialize();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
        }

        /// <summary>
        /// Returns a bitwise OR of ErrorFlags values. All real work runs under _InitializeLock, and
        /// only when no earlier pass has succeeded, so concurrent callers wait and then find
        /// _initialized set.
        /// </summary>
        private int DoInitialize()
        {
            int initializeErrors = 0;
            bool locked = false;
            try
            {
                // Blocks with no timeout, so a thread or process that holds the lock for a long
                // time also holds up every other caller with the same appName.
                locked = _InitializeLock.WaitOne();
                // Folders are re-created here because they may have been deleted or never made
                // since construction.
                if (!_initialized)
                {
                    // we have to redo the setup since we were likley installed silently
                    if (!Directory.Exists(this._qualityStatsSystemDataFolder))
                    {
                        Directory.CreateDirectory(this._qualityStatsSystemDataFolder);
                        PermissionManager.SetDirectoryModifyByAll(this._qualityStatsSystemDataFolder);
                    }
                    if (!Directory.Exists(this._qualityStatsUserDataFolder))
                    {
                        Directory.CreateDirectory(this._qualityStatsUserDataFolder);
                    }

                    Logger.Log(Logger.LogSeverity.Information, "Beginning to initialize");

                    // The download runs before the transmitters are built because
                    // InitializeJsonTransmitter and LoggingToRepository read the settings it
                    // loads.
                    DownloadSubscriptionFileResult result= DownloadSubscriptionFile();
                    // Only these three results set a flag. Results such as
                    // AlreadyAttemptedDownloadToday or NotFound count as success for
                    // initialization.
                    if (result == DownloadSubscriptionFileResult.Failed ||
                        result==DownloadSubscriptionFileResult.ServerCannotBeFound ||
                        result == DownloadSubscriptionFileResult.Untrusted)
                    {
                        initializeErrors |= ErrorFlags.UnableToDownloadSubscriptionFile;
                    }

                    // Each pass that reaches this line replaces the session, so a retried
                    // initialization starts a new session.
                    this._applicationSession = new ApplicationSession(this._subscriptionManager, this._userSettingsManager);

                    // notFoundValue is left false here, so an app with no subscription settings
                    // gets no transmitter. DoLogEvent passes true, so that app's events then reach
                    // LogJsonEvent with a null transmitter and are cached.
                    if (LoggingToRepository(this.AppID, LoggingToGoogleSubscriptionValue))
                    {
                        initializeErrors |= InitializeJsonTransmitter(GoogleUrlKey, DefaultGoogleUrl, out _googleTransmitter);
                    }
                    if (LoggingToRepository(this.AppID, LoggingToLUDPSubscriptionValue))
                    {
                        initializeErrors |= InitializeJsonTransmitter(LudpUrlKey, DefaultLudpUrl, out _ludpTransmitter);
                    }

                    // Any error flag leaves _initialized false, so the next call into this method
                    // runs the whole setup again, including the download.
                    if (initializeErrors == 0)
                    {
                        this._initialized = true;
                    }
                }
                // Released inside the try and locked cleared, so the finally block does not
                // release a second time.
                _InitializeLock.ReleaseMutex();
                locked = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception thrown in Initialize: {0}", ex.Message);
            }
            finally
            {
                //if an exception was thrown previously lock is possibly still acquired
                if (locked)
                {
                    _InitializeLock.ReleaseMutex();
                }
            }
            return initializeErrors;
        }

        /// <summary>
        /// Builds a transmitter only when the app has at least one subscription setting. With no
        /// settings, transmitter stays null and events for that repository are cached instead of
        /// sent.
        /// </summary>
        private int InitializeJsonTransmitter(string urlSearchKey, string defaultUrl, out JsonTransmitter transmitter)
        {

            int errors = 0;
            transmitter = null;
            try
            {
                Dictionary<string, string> settings = _subscriptionManager.GetSettings(this.AppID);
                string url = defaultUrl;

                //We have settings. weird case that we won't
                if (settings != null && settings.Any())
                {
                    // A missing key gives the default pair, whose Value is null, and the blank
                    // check below then keeps the default URL.
                    var urlObj = settings.FirstOrDefault(s => s.Key.Equals(urlSearchKey, StringComparison.OrdinalIgnoreCase));
                    string urlSetting = urlObj.Value;

                    //if the url is null or empty use the default that was set.
                    if (!string.IsNullOrWhiteSpace(urlSetting))
                    {
                        url = urlSetting;
                    }

                    // For example, a setting of GoogleUrlKey with a non-blank URL replaces
                    // DefaultGoogleUrl; a value of only spaces does not.
                    var jsonConfig = new JsonTransmitterConfiguration(url);
                    transmitter = new JsonTransmitter(jsonConfig);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception thrown in InitializeTransmitter: {0}", ex.Message);
            }

            return errors;
        }

        /// <summary>
        /// Passes the stored last-modified time, last-check time and download interval to the
        /// subscription manager and writes back what it reports. An exception thrown before the
        /// manager returns leaves the result at its starting value, Success.
        /// </summary>
        private DownloadSubscriptionFileResult DownloadSubscriptionFile()
        {
            DownloadSubscriptionFileResult result = DownloadSubscriptionFileResult.Success;
            try
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering DownloadSubscriptionFile");
                DateTime lastModified = this._systemSettingsManager.SubscriptionFileLastModified;
                DateTime lastAttempt = this._systemSettingsManager.SubscriptionFileLastChecked;
                uint daysBetween = this._systemSettingsManager.NumberofDaysBetweenSubscriptionFileDownloads;

                // lastModified and lastAttempt are passed by reference, and the possibly updated
                // lastModified is persisted below only on Success.
                result = this._subscriptionManager.DownloadSubscriptionFile(daysBetween, ref lastModified, ref lastAttempt);
                // When the server can't be found, no check time is stored, so the next
                // initialization tries again without waiting for the interval.
                if (result != DownloadSubscriptionFileResult.ServerCannotBeFound)
                {
                    // AlreadyAttemptedDownloadToday and NotFound leave the stored check time
                    // alone; every other result records this moment as the last check.
                    if (result != DownloadSubscriptionFileResult.AlreadyAttemptedDownloadToday && result != DownloadSubscriptionFileResult.NotFound)
                    {
                        this._systemSettingsManager.SubscriptionFileLastChecked = DateTime.Now;
                    }
                    // The interval is refreshed from the newly downloaded file, so later downloads
                    // follow whatever spacing that file asks for.
                    if (result == DownloadSubscriptionFileResult.Success)
                    {
                        this._systemSettingsManager.SubscriptionFileLastModified = lastModified;
                        this._systemSettingsManager.NumberofDaysBetweenSubscriptionFileDownloads = this._subscriptionManager.GetDaysBetweenSubscriptionDownloads();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in DownloadSubscriptionFile {0}", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// TimeSpan.ToString gives "05:30:00" for an offset of five and a half hours and
        /// "-05:00:00" for minus five. Positive offsets carry no plus sign.
        /// </summary>
        private string GetCurrentTimeZoneOffset()
        {
            return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();
        }


        /// <summary>
        /// The worker is registered in _threadPool before it starts, so a Cancel issued right after
        /// LogEvent returns can still reach it.
        /// </summary>
        private void ThreadedLogEvent(Dictionary<string, string> eventData, bool formatData, bool useNewFormat)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "ThreadedLogEvent");
            try
            {
                BackgroundWorker backgroundTransmitter = new BackgroundWorker();
                BackgroundWorkerParameters parms = new BackgroundWorkerParameters(eventData, formatData, useNewFormat);
                backgroundTransmitter.WorkerSupportsCancellation = true;
                backgroundTransmitter.DoWork += new DoWorkEventHandler(this.backgroundTransmitter_DoWork);
                backgroundTransmitter.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
                this._threadPool.Add(backgroundTransmitter);

                backgroundTransmitter.RunWorkerAsync(parms);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in " + ex.Source, ex.TargetSite.ToString());
            }
        }
        /// <summary>
        /// Runs when either kind of worker finishes, even after a caught exception, so _threadPool
        /// holds only workers that have not completed.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    BackgroundWorker worker = sender as BackgroundWorker;
                    if (worker != null)
                    {
                        this._threadPool.Remove(worker);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in backgroundTransmitter_RunWorkerCompleted: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns NotSent when parms is null, when metrics are disabled, or when an exception is
        /// swallowed early. It returns SuccessfullySent when every enabled repository took the live
        /// event, and Cached otherwise.
        /// </summary>
        private LogEventStatus DoLogEvent(BackgroundWorker sender, BackgroundWorkerParameters parms)
        {
            LogEventStatus status = LogEventStatus.NotSent;
            
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "DoLogEvent");
            try
            {
                if (parms != null)
                {
                    //Threaded call can get called before we are initialized if opt-in is disabled
                    if (!this._initialized)
                    {
                        this.Initialize();
                    }

                    // If either the subscription or the user setting says no, both caches are
                    // cleared below rather than kept for later.
                    if ((this._subscriptionManager.DataCollectionEnabled(this.AppID, Constants.ADConstants.ReportUsageStatistics) && this._userSettingsManager.UserOptedIn))
                    {
                        EventPriority priority = EventPriority.Normal;
                        // Only the key Constants.priority is parsed here; the EventPriority entry
                        // added by LogEvent travels separately as e_prty inside the new-format
                        // JSON.
                        if (parms.EventData.ContainsKey(Constants.priority))
                        {
                            priority = ParsePriority(parms.EventData[Constants.priority]);
                        }

                        // notFoundValue is true here, so an app with no subscription settings
                        // still logs to both repositories unless a global setting disables one.
                        bool loggingToGoogle = this.LoggingToRepository(this.AppID, LoggingToGoogleSubscriptionValue, true);
                        bool loggingToLudp = this.LoggingToRepository(this.AppID, LoggingToLUDPSubscriptionValue, true);

                        // A repository that is not logged to counts as sent, so it can't turn the
                        // overall status into Cached.
                        bool googleEventSent = true;
                        bool ludpEventSent = true;

                        if (loggingToGoogle)
                        {
                            googleEventSent =this.LogEventToGoogle(parms.EventData, priority, parms.UseNewFormat);
                            
                            // A backlog is replayed only after a live send succeeds, when the
                            // endpoint has just been shown to accept events; a failed send leaves
                            // the backlog alone.
                            if (googleEventSent && _googleOfflineCacheManager.CacheHasData)
                            {
                                TransmitCache(sender, _googleOfflineCacheManager, _googleTransmitter);
                            }
                            
                        }

                        if (loggingToLudp)
                        {
                            ludpEventSent = this.LogEventToLudp(parms.EventData, priority, parms.UseNewFormat);
                            
                            if (ludpEventSent && _ludpOfflineCacheManager.CacheHasData)
                            {
                                TransmitCache(sender, _ludpOfflineCacheManager, _ludpTransmitter);
                            }

                        }

                        // For example, with both repositories enabled, a success on one and a
                        // failure on the other gives Cached, because the failed event was written
                        // to its cache.
                        if (googleEventSent && ludpEventSent)
                        {
                            status = LogEventStatus.SuccessfullySent;
                        } else
                        {
                            status = LogEventStatus.Cached;
                        }

                        //Clear any offline repos that are disabled.
                        if (!loggingToLudp)
                        {
                            _ludpOfflineCacheManager.ClearCache();
                        }

                        if (!loggingToGoogle)
                        {
                            _googleOfflineCacheManager.ClearCache();
                        }
                    }
                    else
                    {
                        // Opt-out or a disabled subscription discards any backlog, so events
                        // cached before the change are never replayed.
                        this._ludpOfflineCacheManager.ClearCache();
                        this._googleOfflineCacheManager.ClearCache();
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Parameters passed to worker thread were not created properly");
                }
            }
            catch
            {
            }
            return status;
        }


        /// <summary>
        /// Runs DoLogEvent on the worker and passes the worker itself, so TransmitCache can watch
        /// CancellationPending during a replay.
        /// </summary>
        private void backgroundTransmitter_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "backgroundTransmitter_DoWork");
            try
            {
                if (e != null)
                {
                    BackgroundWorker me = sender as BackgroundWorker;
                    // Lowest priority keeps event sending and cache replay from competing with the
                    // application's own threads.
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                    BackgroundWorkerParameters parms = e.Argument as BackgroundWorkerParameters;
                    if (parms != null)
                    {
                        DoLogEvent(me, parms);
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Parameters passed to worker thread were not created properly");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "No parameters passed to worker thread");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
        }

        /// <summary>
        /// Only "Realtime", in any case, gives EventPriority.Realtime. Anything else, including
        /// null or empty, gives Normal.
        /// </summary>
        private EventPriority ParsePriority(string priorityStr)
        {
            EventPriority priority = EventPriority.Normal;
            try
            {
                if (!string.IsNullOrEmpty(priorityStr))
                {
                    if (priorityStr.Equals("Realtime", StringComparison.OrdinalIgnoreCase))
                    {
                        priority = EventPriority.Realtime;
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "priorityStr is null of empty");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in Parse Priority: {0}", ex.Message);
            }
            return priority;
        }

        /// <summary>
        /// Sends the cached records one by one and clears the cache only when every one went out.
        /// Records that fail or are not reached stay in the cache. True also means the cache was
        /// empty; false means lock contention, a send failure, cancellation or an error.
        /// </summary>
        private bool TransmitCache(BackgroundWorker me, IEventCacheProvider offlineCache, JsonTransmitter transmitterUsed)
        {
            bool transmitted = false;
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "TransmitCache");
            // A zero timeout makes this a try-lock. If another thread or process with the same
            // appName is replaying, this call returns false at once instead of waiting.
            if (_TransmitCacheLock.WaitOne(0))
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "TransmitCache Locked area");
                try
                {
                    List<string> offlineCachedRecords = offlineCache.ReadEventsFromCache();
                    bool successfullySent = true;
                    if ((offlineCachedRecords != null) && offlineCachedRecords.Any())
                    {
                        // The loop walks from the last record to the first, so RemoveAt(i) never
                        // shifts a record that has not been visited yet.
                        for (int i = offlineCachedRecords.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                // On cancellation the unsent records are written back through
                                // DumpEventsToCache before leaving, so nothing in memory is lost.
                                if ((me != null) && me.CancellationPending)
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Thread aborting");
                                    successfullySent = false;
                                    this.DumpEventsToCache(offlineCachedRecords, offlineCache);
                                    break;
                                }
                                // After each success the sent record leaves the list and the index
                                // file is told how many remain, so a crash mid-replay does not
                                // resend records already sent.
                                if (transmitterUsed.LogEvent(offlineCachedRecords[i]))
                                {
                                    offlineCachedRecords.RemoveAt(i);
                                    offlineCache.UpdateIndexFile(offlineCachedRecords.Count);
                                }
                                else
                                {
                                    // The first failed send stops the replay and rewrites the
                                    // cache with what is left, so the order of the remaining
                                    // records is kept for the next attempt.
                                    this.DumpEventsToCache(offlineCachedRecords, offlineCache);
                                    successfullySent = false;
                                    break;
                                }
                                // For example, with i = 30 the remainder is 0 and the worker
                                // pauses PauseTime milliseconds; with i = 31 it does not.
                                int mod = i % PauseAfterRecords;
                                if (mod == 0)
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Pausing");
                                    // Pause returns true only when threadKilledEvent was
                                    // signalled, which Cancel does.
                                    if(Pause(PauseTime))
                                    {
                                        Logger.Log(Logger.LogSeverity.Information, "Exiting because got thread kill event");
                                        // The index file already counts the records left unsent.
                                        successfullySent = false;
                                        break;
                                    }
                                    
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(Logger.LogSeverity.Information, "Exception Occurred while transmitting cache record {0} {1}", i, ex.Message);
                                successfullySent = false;
                            }
                        }
                        // Clearing only after a fully successful run means a partial run leaves
                        // the unsent records in the cache for the next replay.
                        if (successfullySent)
                        {
                            Logger.Log(Logger.LogSeverity.Information, "All cached events transmitted, clearing cache file");
                            offlineCache.ClearCache();

                            transmitted = true;
                        }
                    } else
                    {
                        // A missing or empty backlog counts as fully transmitted.
                        transmitted = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
                }
                finally
                {
                    _TransmitCacheLock.ReleaseMutex();
                }
                Logger.Log(Logger.LogSeverity.Information, "Exiting: {0}", "TransmitCache Locked Area");
            }
            Logger.Log(Logger.LogSeverity.Information, "Exiting: {0}", "TransmitCache");

            return transmitted;
        }

        /// <summary>
        /// Replaces the whole cache with the given list and then empties that list. The caller
        /// breaks out of its loop right after, so the emptied list is not read again.
        /// </summary>
        private void DumpEventsToCache(List<string> cachedEvents, IEventCacheProvider cacheProvider)
        {
            try
            {
                cacheProvider.ClearCache();
                cacheProvider.AddEventsToCache(cachedEvents);
                cachedEvents.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
        }

        /// <summary>
        /// The parameter hides the PauseTime constant; callers pass the constant's value.
        /// </summary>
        private bool Pause(int PauseTime)
        {
            bool killEventFired = false;

            //Wait for PauseTime ms, or until it gets a kill event. return true if we were told to die
            if(this.threadKilledEvent.WaitOne(PauseTime))
            {
                killEventFired = true;
            }
            return killEventFired;
        }

        /// <summary>
        /// Starts from a global value under repoKey, then lets the app's own settings decide. With
        /// no subscription manager it returns true. With no app settings it returns notFoundValue.
        /// </summary>
        private bool LoggingToRepository(string reportSuite, string repoKey, bool notFoundValue = false)
        {
            bool loggingEnabled = true;
        
            if (this._subscriptionManager != null)
            {
                //Check for global override first
                string loggingValue = this._subscriptionManager.GetSettingsValue(repoKey);
                // For example, "Disabled" gives false and "Enabled" gives true, both in any case.
                // "True" parses to true, and an unparsable value such as "yes" gives false,
                // because TryParse writes false when it fails.
                if (!string.IsNullOrEmpty(loggingValue))
                {
                    if (loggingValue.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                    {
                        loggingEnabled = false;
                    }
                    else if (loggingValue.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        loggingEnabled = true;
                    }
                    else
                    {
                        Boolean.TryParse(loggingValue, out loggingEnabled);
                    }
                }

                //Still check repo specific settings if not globally disabled
                if (loggingEnabled)
                {
                    //Check App settings
                    var appSettings = this._subscriptionManager.GetSettings(reportSuite);
                    // When the app has settings but none named repoKey, the lookup yields null,
                    // TryParse fails and logging is off; notFoundValue applies only when the app
                    // has no settings at all.
                    if (appSettings != null && appSettings.Any())
                    {
                        //The keys are case insensitive, should be Log to Adobe or Log to Google
                        bool.TryParse(appSettings.FirstOrDefault(x => x.Key.Equals(repoKey, StringComparison.OrdinalIgnoreCase)).Value, out loggingEnabled);
                    }
                    else //use default we were provided
                    {
                        // Here a global value that allowed logging is overridden by the caller's
                        // default.
                        loggingEnabled = notFoundValue;
                    }
                }
            }
            return loggingEnabled;
        }

        /// <summary>
        /// Returns the SHA-256 of the fixed salt followed by the input, as lowercase hex; null or
        /// empty input gives an empty string instead of a hash.
        /// </summary>
        private string HashData(string input)
        {
            string retVal = string.Empty;
            //Change this if you need to but note that it must match on Google and here
            string salt = "HASH_SALT_PLACEHOLDER";

            
            if (!string.IsNullOrEmpty(input))
            {
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    string toHash = salt + input;
                    // The salt is prepended before UTF-8 encoding, so the receiving side must use
                    // the same salt, order and encoding to get matching hashes.
                    byte[] hash = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(toHash));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        // "x2" writes each byte as two lowercase hex digits, so the 32-byte digest
                        // becomes a 64-character string.
                        sb.Append(hash[i].ToString("x2"));
                    }
                    retVal= sb.ToString();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Wraps one event in device, user and app sections and serializes it with JsonSerializer.
        /// Any exception is logged and gives an empty string, which LogJsonEvent then sends or
        /// caches as it stands.
        /// </summary>
        private string CreateJsonData(Dictionary<string, string> eventData, EventPriority Priority, bool useNewFormat)
        {
            string jsonString = string.Empty;
            
            try
            {
                if (eventData != null)
                {
                  
                    // Works on a copy because reserved keys are removed below. DoLogEvent passes
                    // the same dictionary to both repositories, so removing from the original
                    // would strip them from the second send.
                    Dictionary<string, string> innerEventData = new Dictionary<string, string>(eventData);

                    
                    JsonData data = new JsonData();
                    string timeNow = this.GetDateTimeNow();
                    data.sdk_ver = VersionInfo.Sdk;
                    data.device_info = new JsonDeviceInfo();
                    data.device_info.d_os = this.GetOSName();
                    data.device_info.d_osver = this.GetOSVersion();
                    data.device_info.d_lang = this.Locale;
                    data.device_info.d_geo = this.Country;
                    data.device_info.d_brand = this.Brand;
                    data.device_info.d_subbrand = this.SubBrand;
                    data.device_info.d_fam = this.Family;
                    data.device_info.d_mtm = this.Mtm;

                    //We just need to hash the serial number for google.
                    data.device_info.d_id = HashData(_serialNumber);
                    
                    data.device_info.d_time = timeNow;
                    data.user_info = new JsonUserInfo();
                    data.user_info.u_uid = Settings.UserId;
                    // Throws if _applicationSession is still null; the surrounding catch then
                    // returns an empty string.
                    data.user_info.u_sid = this._applicationSession.GetSessionId();
                    data.user_info.u_lid = string.Empty;
                    data.app_info = new JsonAppData();
                    data.app_info.a_channel = this.AppDeliveryChannel ?? string.Empty;
                    data.app_info.a_key = this.AppID;
                    data.app_info.a_name = this.AppName;
                    data.app_info.a_ver = this.AppVersion;
                    List<JsonEventData> events = new List<JsonEventData>();
                    JsonEventData eventD = new JsonEventData();
                    eventD.e_data = new Dictionary<string, string>();

                    // In this branch each reserved key is moved from the copy into its own field,
                    // so it doesn't also appear in e_data.
                    if (useNewFormat)
                    {
                        // The indexer throws when the key is absent; LogEvent and LogEventWaited
                        // always add it, but a dictionary from elsewhere without it gives an empty
                        // JSON string.
                        eventD.e_name = innerEventData[Constants.EventName] ?? string.Empty;
                        innerEventData.Remove(Constants.EventName);
                        if (innerEventData.ContainsKey(Constants.EventCategory))
                        {
                            eventD.e_cat = innerEventData[Constants.EventCategory] ?? string.Empty;
                            innerEventData.Remove(Constants.EventCategory);
                        }
                        else
                        {
                            eventD.e_cat = string.Empty;
                        }

                        if (innerEventData.ContainsKey(Constants.EventSubCategory))
                        {
                            eventD.e_subcat = innerEventData[Constants.EventSubCategory] ?? string.Empty;
                            innerEventData.Remove(Constants.EventSubCategory);
                        }
                        else
                        {
                            eventD.e_subcat = string.Empty;
                        }

                        // A missing count defaults to "1", so an event logged without one counts
                        // as a single occurrence.
                        if (innerEventData.ContainsKey(Constants.EventCount))
                        {
                            eventD.e_cnt = innerEventData[Constants.EventCount] ?? string.Empty;
                            innerEventData.Remove(Constants.EventCount);
                        }
                        else
                        {
                            eventD.e_cnt = "1";
                        }

                        if (innerEventData.ContainsKey(Constants.EventPriority))
                        {
                            eventD.e_prty = innerEventData[Constants.EventPriority] ?? string.Empty;
                            innerEventData.Remove(Constants.EventPriority);
                        }
                        else
                        {
                            eventD.e_prty = string.Empty;
                        }

                        // A caller-supplied time is kept as given; otherwise the event time equals
                        // the device time stamped above.
                        if (innerEventData.ContainsKey(Constants.EventTime))
                        {
                            eventD.e_time = innerEventData[Constants.EventTime] ?? string.Empty;
                            innerEventData.Remove(Constants.EventTime);
                        }
                        else
                        {
                            eventD.e_time = timeNow;
                        }

                        if (innerEventData.ContainsKey(Constants.EventEndTime))
                        {
                            eventD.e_endtime = innerEventData[Constants.EventEndTime] ?? string.Empty;
                            innerEventData.Remove(Constants.EventEndTime);
                        }
                        else
                        {
                            eventD.e_endtime = string.Empty;
                        }

                        

                        // Whatever keys remain after the reserved ones are removed become
                        // free-form event data.
                        foreach(KeyValuePair<string,string> pair in innerEventData)
                        {
                            eventD.e_data[pair.Key] = pair.Value;
                        }

                        events.Add(eventD);
                        data.events = events.ToArray();
                    }
                    else
                    {
                        // The old format reads the name from Constants.events and the priority
                        // from the argument, not from the dictionary.
                        eventD.e_name = innerEventData[Constants.events];
                        eventD.e_prty = Priority.ToString();
                        foreach (KeyValuePair<string, string> pair in innerEventData)
                        {
                            // Only keys containing eVarBase whose number is above 19 are copied. A
                            // key whose number parses as 25 is kept, while 12, or one that fails
                            // to parse and so reads as 0, is dropped.
                            if ((pair.Key.Contains(Constants.eVarBase)) && GetEvarNumber(pair.Key) > 19)
                            {
                                eventD.e_data[pair.Key] = pair.Value;
                            }
                        }

                        events.Add(eventD);
                        data.events = events.ToArray();
                    }
                    jsonString = JsonSerializer.Serialize(data);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception in CreateJsonData");
            }
            return jsonString;
        }


        /// <summary>
        /// Removes every "key": and "value": token, so {"key":"a","value":"b"} becomes {"a","b"}.
        /// </summary>
        private string RemoveKeyAndValueFromJsonString(string inputJson)
        {
            string keyStr = "\"key\":";
            string valStr = "\"value\":";
            return inputJson.Replace(keyStr, "").Replace(valStr, "");
        }

        /// <summary>
        /// Reads the digits after the first four characters; a key shorter than four characters
        /// throws, and a non-numeric tail gives 0.
        /// </summary>
        private uint GetEvarNumber(string eVarString)
        {
            uint result = 0;
            uint.TryParse(eVarString.Substring(4), out result);
            return result;
        }

        /// <summary>
        /// Sends or caches through _googleTransmitter and _googleOfflineCacheManager; a null
        /// eventData returns false without caching anything.
        /// </summary>
        private bool LogEventToGoogle(Dictionary<string, string> eventData, EventPriority Priority, bool useNewFormat)
        {
            bool eventLogged = false;
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "LogEventToGoogle");
            try
            {
                if (eventData != null)
                {
                    eventLogged = this.LogJsonEvent(eventData, Priority, _googleTransmitter, _googleOfflineCacheManager, useNewFormat);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception in LogEventToGoogle");
            }
            return eventLogged;
        }

        /// <summary>
        /// Same as LogEventToGoogle, but through _ludpTransmitter and _ludpOfflineCacheManager.
        /// </summary>
        private bool LogEventToLudp(Dictionary<string, string> eventData, EventPriority Priority, bool useNewFormat)
        {
            bool eventLogged = false;
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "LogEventToLudp");
            try
            {
                if (eventData != null)
                {
                    eventLogged = this.LogJsonEvent(eventData, Priority, _ludpTransmitter, _ludpOfflineCacheManager, useNewFormat);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception in LogEventToGoogle");
            }
            return eventLogged;
        }

        /// <summary>
        /// Returns true only when the transmitter accepted the JSON. In every other case the same
        /// JSON string is added to the given cache for replay by TransmitCache.
        /// </summary>
        private bool LogJsonEvent(Dictionary<string, string> eventData, EventPriority Priority, JsonTransmitter transmitter, IEventCacheProvider cacheProvider, bool useNewFormat)
        {
            bool eventLogged = false;
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "LogJsonEvent");
            try
            {
                if (eventData != null)
                {
                    // The JSON, including its timestamps, is built once here, so a cached event
                    // keeps the time it was logged rather than the time it is replayed.
                    string jsonString = CreateJsonData(eventData, Priority, useNewFormat);
                    // Until a subscription file has loaded, nothing is sent and every event goes
                    // to the cache.
                    if (this._subscriptionManager.SubscriptionFileLoaded)
                    {
                        if (transmitter != null)
                        {
                            eventLogged = transmitter.LogEvent(jsonString);
                        }

                        Logger.Log(Logger.LogSeverity.Information, "JsonString= {0}", jsonString.Replace(@",", @"," + Environment.NewLine));
                    }
                    // This also covers a null transmitter, so a repository with no configured URL
                    // keeps gathering events in its cache.
                    if (!eventLogged)
                    {
                        cacheProvider.AddEventToCache(jsonString);
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "eventData is null in LogJsonEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception in LogJsonEvent");
            }
            return eventLogged;
        }

        /// <summary>
        /// Builds local date and 24-hour time joined by "T" and followed by the offset captured at
        /// construction; at 14:07:09 with a -5 hour offset the time part reads "14:07:09-05:00:00".
        /// </summary>
        private string GetDateTimeNow()
        {
            DateTime now = DateTime.Now;
            string time = now.ToString("HH:mm:ss");
            return now.ToString("yyyy-MM-dd") + "T" + time + this._currentTimeZoneOffset;
        }

        /// <summary>
        /// Falls back to Constants.OtherString both when the value is missing, through GetValue's
        /// default, and when the key is missing, where GetValue returns null.
        /// </summary>
        private string GetOSName()
        {
            string osName = Constants.OtherString;
            string productName = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSProductName, Constants.OtherString) as string;
            if (productName != null)
            {
                osName = productName;
            }
            return osName;
        }

        /// <summary>
        /// Builds "major.minor.build" from the registry and falls back to "10.0.0000" when an
        /// exception is thrown.
        /// </summary>
        private string GetOSVersion()
        {
            string version = "10.0.0000";
            try
            {
                string majorVer = "10";
                string minorVer = "0";
                string buildNumber = "0";
                object majorData = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentMajorVersionNumber, null);
                object minorData = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentMinorVersionNumber, null);
                
                string fullBuild= Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentBuildNumber, string.Empty) as string;
                if (majorData != null)
                {
                    majorVer = majorData.ToString();
                }
                if (minorData != null)
                {
                    minorVer = minorData.ToString();
                }
                if (!string.IsNullOrEmpty(fullBuild))
                {
                    buildNumber = fullBuild;
                }
                // Without a major-version value, the older CurrentVersion string is mapped
                // instead: "6.1" gives 7.0 and "6.2" gives 8.0. Other strings keep the defaults of
                // 10 and 0.
                if (majorData == null)
                {
                    //We are on an older version of Windows, interpret the version string instead
                    string fullVersion = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentVersion, string.Empty) as string;
                    if (fullVersion.Equals("6.1"))
                    {
                        majorVer = "7";
                        minorVer = "0";
                    }
                    else if (fullVersion.Equals("6.2"))
                    {
                        majorVer = "8";
                        minorVer = "0";
                    }
                    else if (fullVersion.Equals("6.3"))
                    {
                        int buildNumInt;
                        int.TryParse(buildNumber, out buildNumInt);
                        // For "6.3", build 9600 gives 8.1 and build 14393 gives 10.0, so 10000 is
                        // the dividing line.
                        if (buildNumInt < 10000)
                        {
                            majorVer = "8";
                            minorVer = "1";
                        }
                        else
                        {
                            majorVer = "10";
                            minorVer = "0";
                        }

                    }
                }
                // The build part is the registry string as read, so major 10, minor 0 and build
                // "19045" give "10.0.19045".
                version = majorVer + "." + minorVer + "." + fullBuild;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception in GetOSVersion");
            }
            return version;
        }
        public string AppName { get; private set; }
        public bool Debug { get; private set; }
        public string AppVersion { get; private set; }
        public string AppID { get; private set; }
        public string AppDeliveryChannel { get; private set; }
        /// <summary>
        /// Null or empty values are stored as Constants.UnknownString, so the JSON device fields
        /// are never empty; Brand, SubBrand and Family follow the same rule.
        /// </summary>
        public string Mtm
        {
            get
            {
                return _mtm;
            }
            set
            {
                if(string.IsNullOrEmpty(value))
                {
                    _mtm = Constants.UnknownString;
                } else
                {
                    _mtm = value;
                }
            }
        }
        public string Brand
        {
            get 
            {
                return _brand;
            }
            set
            {
                if(string.IsNullOrEmpty(value))
                {
                    this._brand = Constants.UnknownString;
                } else
                {
                    this._brand = value;
                }
            }
        }
        public string SubBrand
        {
            get { return _subbrand; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _subbrand = Constants.UnknownString;
                }
                else
                {
                    _subbrand = value;
                }
            }
        }
        public string Family
        {
            get { return _family; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _family = Constants.UnknownString;
                }
                else
                {
                    _family = value;
                }
            }
        }
        /// <summary>
        /// Copied from SystemInfo once in the constructor and sent as d_geo and d_lang in every
        /// event.
        /// </summary>
        public string Country { get; private set; }
        public string Locale { get; private set; }

        /// <summary>
        /// Two-letter country codes, matched case-insensitively by GetDefaultOptInState; a user in
        /// any listed country defaults to opted out.
        /// </summary>
        static List<string> OptOutCountryList = new List<string>
        {
          "am",
          "at",
          "au",
          "az",
          "be",
          "bg",
          "by",
          "ca",
          "cy",
          "cz",
          "de",
          "dk",
          "ee",
          "es",
          "fi",
          "fr",
          "gb",
          "gr",
          "hr",
          "hu",
          "ie",
          "it",
          "kz",
          "kg",
          "lt",
          "lu",
          "lv",
          "pl",
          "pt",
          "md",
          "mt",
          "my",
          "nl",
          "ro",
          "ru",
          "se",
          "si",
          "sk",
          "tj",
          "uz"
        };

        /// <summary>
        /// Bit values meant to be combined with |, so a result of 1 from Initialize means only the
        /// subscription download failed, and 9 would also include UnableToInitializeLudp.
        /// </summary>
        public class ErrorFlags
        {
            public const int UnableToDownloadSubscriptionFile = 1;
            public const int UnableToLoadSettingsFile = 2;
            public const int UnableToLoadConversionFile = 4;
            public const int UnableToInitializeLudp = 8;
            public const int GoogleSettingsMissing = 0x10;
        }
    }

    
}
