/*
 * Persists three subscription-download values in a Settings.xml file inside the given data folder,
 * serialized with XmlSerializer. The values are kept as strings in a QualityStatsSystemSettings
 * object, which the getters parse and the setters format. The first getter loads the object
 * lazily, and every setter rewrites the whole object to the file. File reads and writes are
 * serialized across processes by a named mutex built from a fixed GUID and the application name.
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

    internal sealed class SystemSettingsManager : ISystemSettingsManager
    {
        private readonly string _qualityStatsSettingsFile;

        /// <summary>
        /// Null until a getter loads the file or a setter creates an empty object; a setter that
        /// runs before any getter saves an object holding only values set on this instance,
        /// replacing what the file had.
        /// </summary>
        private QualityStatsSystemSettings _settings;

        private const string SettingsFileName = "Settings.xml";

        private const string SettingsGuid = "4C979090-880A-4BE3-990A-375B6A8AC7B9";
        /// <summary>
        /// Static, so every instance in the process shares it and each constructor replaces it.
        /// </summary>
        private static Mutex _SettingsLock;


        public uint NumberofDaysBetweenSubscriptionFileDownloads
        {
            get
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                uint downloadDays;
                // On a missing or unparsable string TryParse leaves 0, so an empty stored value
                // reads as 0 days.
                uint.TryParse(_settings.NumberofDaysBetweenSubscriptionFileDownloads, out downloadDays);

                return downloadDays;
            }

            set
            {
                if (_settings == null)
                {
                    _settings = new QualityStatsSystemSettings();
                }

                _settings.NumberofDaysBetweenSubscriptionFileDownloads = value.ToString();

                SaveSettings();
            }
        }

        public DateTime SubscriptionFileLastModified
        {
            get
            {
                DateTime cacheTime = DateTime.MinValue;

                if (_settings == null)
                {
                    LoadSettings();
                }

                // TryParse resets cacheTime to DateTime.MinValue on failure, so a missing value
                // reads as MinValue.
                DateTime.TryParse(_settings.SubscriptionFileLastModified, out cacheTime);

                return cacheTime;
            }

            set
            {
                if (_settings == null)
                {
                    _settings = new QualityStatsSystemSettings();
                }

                // Stored in the current culture's default format, which the getters parse back
                // with DateTime.TryParse under the same culture.
                _settings.SubscriptionFileLastModified = value.ToString();

                SaveSettings();
            }
        }

        public DateTime SubscriptionFileLastChecked
        {
            get
            {
                DateTime cacheTime = DateTime.MinValue;

                if (_settings == null)
                {
                    LoadSettings();
                }

                DateTime.TryParse(_settings.SubscriptionFileLastChecked, out cacheTime);

                return cacheTime;
            }

            set
            {
                if (_settings == null)
                {
                    _settings = new QualityStatsSystemSettings();
                }

                _settings.SubscriptionFileLastChecked = value.ToString();

                SaveSettings();
            }
        }

        public SystemSettingsManager(string appName, string qualityStatsDataFolder)
        {
            bool createdNew;
            MutexSecurity mutexSecurity = new MutexSecurity();
            // Grants everyone full control so processes running under other accounts can open the
            // same named mutex.
            MutexAccessRule mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

            mutexSecurity.AddAccessRule(mutexAccessRule);

            // Joining the fixed GUID with appName means only processes passing the same appName
            // share the lock; createdNew is not consulted.
            _SettingsLock = new Mutex(false, SettingsGuid + "-" + appName, out createdNew, mutexSecurity);

            if (string.IsNullOrEmpty(qualityStatsDataFolder))
            {
                throw new ArgumentNullException(qualityStatsDataFolder);
            }

            _qualityStatsSettingsFile = Path.Combine(qualityStatsDataFolder, SettingsFileName);
        }

        private bool LoadSettings()
        {
            bool result = false;

            // Starting from a fresh object means a missing file or a failed read leaves default
            // values rather than earlier contents.
            _settings = new QualityStatsSystemSettings();

            StreamReader reader = null;
            bool locked = false;

            try
            {
                if (File.Exists(_qualityStatsSettingsFile))
                {
                    // WaitOne has no timeout and blocks until any other holder releases the mutex.
                    locked = _SettingsLock.WaitOne();

                    XmlSerializer xml = new XmlSerializer(typeof(QualityStatsSystemSettings));

                    reader = new StreamReader(_qualityStatsSettingsFile);
                    _settings = (QualityStatsSystemSettings)xml.Deserialize(reader);
                    result = true;
                    reader.Close();
                    _SettingsLock.ReleaseMutex();
                    // Clearing the flag after the normal release keeps the finally block from
                    // releasing again, which would throw because the thread no longer owns the
                    // mutex.
                    locked = false;
                }

                // A null result from Deserialize is logged and replaced, so the getters still have
                // an object to read.
                if (_settings == null)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to deserialize settings XML file, possible corruption");
                    _settings = new QualityStatsSystemSettings();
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

            return result;
        }

        private bool SaveSettings()
        {
            bool result = false;
            bool locked = false;

            try
            {
                if (_settings != null)
                {
                    // The mutex is held only while the file is being rewritten.
                    locked = _SettingsLock.WaitOne();
                    XmlSerializer xml = new XmlSerializer(typeof(QualityStatsSystemSettings));

                    // StreamWriter truncates the file and rewrites it in full with the serialized
                    // object.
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
                if (locked)
                {
                    _SettingsLock.ReleaseMutex();
                }
            }

            return result;
        }
    }
}
