/*
 * Exposes application settings backed by Properties.Settings, along with host facts: install
 * folder, assembly version, upgrade channel from the registry, hardware model from WMI, and a temp
 * thumbnail folder. A static constructor runs once per process. When the FirstRun setting is true,
 * it upgrades settings, imports a user name from an XML file, assigns a new ID, repairs the name
 * and download folder, then clears FirstRun and saves. The IsCollelctMetrics setter saves
 * immediately, while the Name and DefaultDir setters only change memory until Save is called; Save
 * also raises UserInfoChanged.
 */
using Connect2.Models.Core;
using Connect2.Properties;
using System;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;
using System.Reflection;
using Settings = Connect2.Properties.Settings;

namespace Connect2.Util
{
    public class Configuration
    {
        const string connect2Folder = "Connect2";
        const string connect2Thumbnail = "Thumbnail";
        const string connect2ThumbSuffix = ".jpg";


        static Configuration()
        {
            if (FirstRun)
            {
                // Upgrade is called first so that the migration and checks below act on any
                // carried-over values.
                Settings.Default.Upgrade();
                MigrateNorvomexSettings();
                if (string.IsNullOrEmpty(Settings.Default.ID))
                {
                    // The ID is a 32-character hex GUID without dashes ("N" format), created once
                    // and kept across runs.
                    Settings.Default.ID = Guid.NewGuid().ToString("N");
                }

                // Migrate use app.settings
                if (!DeviceNameHelper.IsValidition(Settings.Default.Name))
                {
                    // An empty, blank or over-18-byte name is replaced by a name derived from the
                    // Windows user.
                    Settings.Default.Name = DeviceNameHelper.DeviceDefaultName;
                }
                if (!System.IO.Directory.Exists(Settings.Default.DefaultDir))
                {
                    // If the stored folder does not exist, falls back to <user
                    // profile>\Downloads\Connect2; the folder itself is not created here.
                    Settings.Default.DefaultDir = Path.Combine(GetDownloadFolderPath(), connect2Folder);
                }

                // Clearing FirstRun and saving makes this block run only once per settings store.
                Settings.Default.FirstRun = false;
                Settings.Default.Save();
            }
        }
        static bool FirstRun
        {
            get { return Settings.Default.FirstRun; }
        }


        public string DefaultDir
        {
            get
            {
                // Validate Default download dir
                if (!System.IO.Directory.Exists(Settings.Default.DefaultDir))
                {
                    // The getter first tries to create a missing folder. If that throws, it
                    // switches to <profile>\Downloads\Connect2, creates that folder and persists
                    // the new choice.
                    try
                    {
                        System.IO.Directory.CreateDirectory(Settings.Default.DefaultDir);
                    }
                    catch
                    {
                        string defaultDir = Path.Combine(GetDownloadFolderPath(), connect2Folder);
                        if (!System.IO.Directory.Exists(defaultDir))
                        {
                            System.IO.Directory.CreateDirectory(defaultDir);
                        }
                        Settings.Default.DefaultDir = defaultDir;
                        Settings.Default.Save();
                    }

                }
                return Settings.Default.DefaultDir;
            }
            set
            {
                // Update Defautl Download dir
                if (System.IO.Directory.Exists(value))
                {
                    // Appends Connect2 to an existing folder, so D:\Files becomes
                    // D:\Files\Connect2. A folder that does not exist is replaced by the Downloads
                    // default. Nothing is saved here.
                    Settings.Default.DefaultDir = Path.Combine(value, connect2Folder);
                }
                else
                {
                    Settings.Default.DefaultDir = Path.Combine(GetDownloadFolderPath(), connect2Folder);
                }

            }

        }

        public string Name
        {
            get
            {
                return Settings.Default.Name;
            }
            set
            {
                Settings.Default.Name = value;
            }
        }

        public string ID
        {
            get { return Settings.Default.ID; }
        }

        public bool IsCollelctMetrics
        {
            get { return Settings.Default.IsCollelctMetrics; }
            set
            {
                Settings.Default.IsCollelctMetrics = value;
                // Unlike the Name and DefaultDir setters, this setter saves at once.
                Settings.Default.Save();
            }
        }

        public string Directory
        {
            // Path.GetDirectoryName of a base path that ends in a separator gives the base folder
            // itself; for example, C:\App\ gives C:\App.
            get { return Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ApplicationBase); }
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public string Channel
        {
            get
            {
                // Stays "undefined" when the registry key or its UpgradeChannel value is missing.
                string result = "undefined";
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\Connect2"))
                {
                    if (registryKey?.GetValue("UpgradeChannel") != null)
                    {
                        result = registryKey.GetValue("UpgradeChannel").ToString();
                    }
                }
                return result;
            }
        }

        public string DefaultModel
        {
            get
            {
                string model = string.Empty;

                using (var moClass = new ManagementClass("Win32_ComputerSystemProduct"))
                {
                    using (var moCollection = moClass.GetInstances())
                    {
                        foreach (var managementBaseObject in moCollection)
                        {
                            // Only the first WMI instance's Version is read; with no instances the
                            // result stays empty.
                            model = managementBaseObject["Version"].ToString();
                            break;
                        }
                    }
                }

                return model;

            }
        }

        public string DefaultThumbnailPath
        {
            get
            {
                // Builds %TEMP%\Connect2\Thumbnail and creates it on any read where it is missing.
                string path = Path.Combine(Path.GetTempPath(), connect2Folder);
                path = Path.Combine(path, connect2Thumbnail);

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                return path;
            }
        }

        public string DefaultThumbnailSuffix
        {
            get { return connect2ThumbSuffix; }
        }

        public OS HostedOS
        {
            get { return OS.Windows; }
        }

        public DeviceType HostedDeviceType
        {
            get { return DeviceType.Desktop; }
        }

        private static string GetDownloadFolderPath()
        {
            // If the shell call fails, UserProfile is empty and this returns the relative path
            // "Downloads".
            return Path.Combine(EnvironmentExtension.UserProfile, "Downloads");
        }

        private static class EnvironmentExtension
        {
            [DllImport("shell32.dll", CharSet = CharSet.Auto, BestFitMapping = false)]
            internal static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, [Out] StringBuilder lpszPath);

            /// <summary>
            /// Gets the path of the user profile folder.
            /// </summary>
            public static string UserProfile
            {
                get
                {
                    string result = string.Empty;
                    // A 260-character buffer for the shell to fill with the path.
                    StringBuilder stringBuilder = new StringBuilder(260);
                    // A non-negative HRESULT means success; on failure the empty string is
                    // returned.
                    if (SHGetFolderPath(IntPtr.Zero, 40, IntPtr.Zero, 0, stringBuilder) >= 0)
                    {
                        result = stringBuilder.ToString();
                    }
                    return result;
                }
            }
        }


        private static void MigrateNorvomexSettings()
        {
            // If the XML file exists, its /Configuration/UserName text becomes Name; then settings
            // are saved and the file is deleted, so the import happens only once.
            string file_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Connect2\TempSetting.xml");
            if (File.Exists(file_path))
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver stops external resources from being resolved while the
                // document loads.
                doc.XmlResolver = null;
                doc.Load("file://" + file_path);

                XmlNode xn = doc.SelectSingleNode("/Configuration/UserName");
                if (xn != null)
                {
                    Settings.Default.Name = xn.InnerText;
                }

                Settings.Default.Save();
                File.Delete(file_path);
            }
        }

        public event EventHandler UserInfoChanged;

        public void Save()
        {
            Settings.Default.Save();

            // Raised with null event args after saving, and only when handlers are attached.
            if (UserInfoChanged != null)
            {
                UserInfoChanged(this, null);
            }
        }

        public void Reload()
        {
            // Reload re-reads persisted values, discarding changes such as a Name or DefaultDir
            // set without Save.
            Settings.Default.Reload();
        }
    }
}
