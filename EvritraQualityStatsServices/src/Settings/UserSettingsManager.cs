/*
 * Keeps per-user settings in a QualityStatsUserSettings object that is loaded lazily from an XML
 * file and written back in full by every setter. Getters call LoadSettings only while _settings is
 * null, so after the first load they return the in-memory copy even if another process later
 * rewrites the file. Each load and save holds a named mutex for the file access, so instances of
 * the same app in other processes don't read and write the file at the same moment. Failures in
 * either step are logged and swallowed, never thrown to the caller.
 */
namespace Evritra.QualityStats.Services.Settings
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using System.Threading;
    using System.Security.AccessControl;
    using System.Security.Principal;

    using Evritra.Tools.Logging;

    /// <summary>
    /// Per-user settings stored as XML, with the same mutex scheme as the system settings. These
    /// include the opt-in choice and the current session's id and timestamps.
    /// </summary>
    internal class UserSettingsManager : IUserSettingsManager
    {
        private readonly string _qualityStatsSettingsFile;

        private readonly string _qualityStatsSettingsFolder;

        private QualityStatsUserSettings _settings;

        private const string SettingsFileName = "UserSettings.xml";

        private const string SettingsGuid = "D3D67351-3DA3-44B3-BF19-0C21908F827B";
        /// <summary>
        /// Static, so each new instance replaces it, and every instance in the process then uses
        /// the mutex of the most recently constructed one.
        /// </summary>
        private static Mutex _SettingsLock;


        /// <summary>
        /// With no stored value, or one that is not a valid boolean, the user counts as opted in.
        /// An invalid value makes TryParse give false.
        /// </summary>
        public bool UserOptedIn
        {
            get
            {
                bool optedIn = true;
                string settingValue = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                settingValue = _settings.UserOptedIn;

                if (string.IsNullOrEmpty(settingValue) == false)
                {
                    // bool.TryParse ignores case, so the "True" or "False" text written by the
                    // setter's value.ToString() reads back correctly.
                    bool.TryParse(settingValue, out optedIn);
                }

                return optedIn;
            }

            set
            {
                // A setter called before any read starts from a fresh object, so the save that
                // follows overwrites the file and drops any session values it held.
                if (_settings == null)
                {
                    _settings = new QualityStatsUserSettings();
                }

                _settings.UserOptedIn = value.ToString();

                SaveSettings();
            }
        }

        /// <summary>
        /// The session values rely on QualityStatsUserSettings creating SessionInformation. Every
        /// setter saves the whole file immediately.
        /// </summary>
        public string SessionID
        {
            get
            {
                var sessionId = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                sessionId = _settings.SessionInformation.SessionID;

                return sessionId;
            }

            set
            {
                if (_settings == null)
                {
                    _settings = new QualityStatsUserSettings();
                }

                _settings.SessionInformation.SessionID = value;

                SaveSettings();
            }
        }

        public string SessionCreated
        {
            get
            {
                var sessionCreated = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                sessionCreated = _settings.SessionInformation.SessionCreated;

                return sessionCreated;
            }

            set
            {
                if (_settings == null)
                {
                    _settings = new QualityStatsUserSettings();
                }

                _settings.SessionInformation.SessionCreated = value;

                SaveSettings();
            }
        }

        public string LastEventLogged
        {
            get
            {
                var lastEventLogged = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                lastEventLogged = _settings.SessionInformation.LastEventLogged;

                return lastEventLogged;
            }

            set
            {
                if (_settings == null)
                {
                    _settings = new QualityStatsUserSettings();
                }

                _settings.SessionInformation.LastEventLogged = value;

                SaveSettings();
            }
        }

        public UserSettingsManager(string appName, string qualityStatsDataFolder)
        {
            bool createdNew;
            MutexSecurity mutexSecurity = new MutexSecurity();
            MutexAccessRule mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

            mutexSecurity.AddAccessRule(mutexAccessRule);

            // The fixed id differs from the one used for system settings, so the user file and the
            // system file have separate locks even for the same appName.
            _SettingsLock = new Mutex(false, SettingsGuid + "-" + appName, out createdNew, mutexSecurity);

            // This check runs after the mutex is created, so a null or empty folder throws only
            // once the mutex exists.
            if (string.IsNullOrEmpty(qualityStatsDataFolder))
            {
                throw new ArgumentNullException(qualityStatsDataFolder);
            }

            // The folder is kept apart from the file path so SaveSettings can create it on first
            // write.
            _qualityStatsSettingsFolder = qualityStatsDataFolder;
            _qualityStatsSettingsFile = Path.Combine(qualityStatsDataFolder, SettingsFileName);
        }

        private bool LoadSettings()
        {
            bool result = false;

            // Reset before the file check, so a missing file leaves default values and the method
            // returns false.
            _settings = new QualityStatsUserSettings();

            StreamReader reader = null;
            bool locked = false;

            try
            {
                if (File.Exists(_qualityStatsSettingsFile))
                {
                    // WaitOne has no timeout and blocks until any other holder releases. Its true
                    // result is kept in locked so finally knows whether a release is still owed.
                    locked = _SettingsLock.WaitOne();

                    XmlSerializer xml = new XmlSerializer(typeof(QualityStatsUserSettings));

                    reader = new StreamReader(_qualityStatsSettingsFile);
                    // A malformed file makes Deserialize throw. The catch logs it, and _settings
                    // keeps the fresh default object from above.
                    _settings = (QualityStatsUserSettings)xml.Deserialize(reader);
                    result = true;
                    reader.Close();
                    // Released inside try, and locked cleared, so finally does not release a
                    // second time. The reader's second Close in finally has no effect.
                    _SettingsLock.ReleaseMutex();
                    locked = false;
                }

                // This guard means the getters, which read _settings right after loading, never
                // receive null.
                if (_settings == null)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to deserialize settings XML file, possible corruption");
                    _settings = new QualityStatsUserSettings();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown in LoadSettings: {0}", e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                // This releases the mutex if an exception left it held.
                if (locked)
                {
                    _SettingsLock.ReleaseMutex();
                }
            }

            // True only when the file existed and parsed without an exception.
            return result;
        }

        /// <summary>
        /// Creates the data folder if it is missing before writing, since the per-user folder may
        /// not exist yet.
        /// </summary>
        private bool SaveSettings()
        {
            bool result = false;
            bool locked = false;

            try
            {
                if (_settings != null)
                {
                    // The lock is taken before the folder check, so creating the folder and
                    // writing the file happen as one locked step.
                    locked = _SettingsLock.WaitOne();
                    if (Directory.Exists(_qualityStatsSettingsFolder) == false)
                    {
                        Directory.CreateDirectory(_qualityStatsSettingsFolder);
                    }

                    XmlSerializer xml = new XmlSerializer(typeof(QualityStatsUserSettings));

                    // StreamWriter creates or truncates the file, so the whole file is replaced
                    // with the current in-memory settings each time.
                    using (TextWriter writer = new StreamWriter(_qualityStatsSettingsFile))
                    {
                        xml.Serialize(writer, _settings);
                    }
                    _SettingsLock.ReleaseMutex();
                    locked = false;
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "settings object null");
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown: {0}", e.Message);
            }
            finally
            {
                // Releases a mutex held after an exception, as in LoadSettings.
                if (locked)
                {
                    _SettingsLock.ReleaseMutex();
                }
            }

            return result;
        }
    }
}
