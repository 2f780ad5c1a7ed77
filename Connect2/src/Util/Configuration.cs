/*
 * Exposes the user's settings to the app: device ID and name, the download, pictures, music, video
 * and phone-file folders, thumbnail location, and metrics flags. A static constructor seeds
 * missing values on first run. The folder getters recreate their folder, or fall back to a default
 * under the user profile and persist it. Setters for Name and the folders change only the
 * in-memory settings; Save persists them and raises UserInfoChanged. Machine facts come from the
 * assembly version, a registry value and WMI.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Properties;
using Microsoft.Win32;

namespace Connect2.Util
{
    public class Configuration
    {
        /// <summary>
        /// Folder and suffix pieces shared by the default-path builders, the thumbnail cache path
        /// and the setters; each media default ends in this folder name.
        /// </summary>
        private const string connect2Folder = "Connect2";

        private const string connect2Thumbnail = "Thumbnail";

        private const string connect2ThumbSuffix = ".jpg";

        #region constructors
        /// <summary>
        /// Runs once per process before Configuration is first used. The work only happens while
        /// the stored FirstRun flag is true, and the flag is then cleared and saved. Upgrade and
        /// the migration run before the defaults are filled, so a migrated user name wins over
        /// Environment.UserName.
        /// </summary>
        static Configuration()
        {
            if (FirstRun)
            {
                // upgrade properties from previous version.
                Settings.Default.Upgrade();

                // for upgrade case, if migrate the old version norvomex settings 
                MigrateNorvomexSettings();

                // The ID is a new GUID in "N" format, 32 hex digits with no dashes, and it is
                // never changed again by this class.
                if (string.IsNullOrEmpty(Settings.Default.ID))
                {
                    Settings.Default.ID = Guid.NewGuid().ToString("N");
                }

                if (string.IsNullOrEmpty(Settings.Default.Name))
                {
                    Settings.Default.Name = Environment.UserName;
                }

                // Only the stored path is replaced here; the folders themselves are created later
                // by the matching getters.
                if (!Directory.Exists(Settings.Default.DefaultDir))
                {
                    Settings.Default.DefaultDir = GetDownloadFolderPath();
                }

                if (!Directory.Exists(Settings.Default.DefaultPicturesDir))
                {
                    Settings.Default.DefaultPicturesDir = Path.Combine(GetPictureFolderPath(), connect2Folder);
                }

                if (!Directory.Exists(Settings.Default.DefaultMusicsDir))
                {
                    Settings.Default.DefaultMusicsDir = Path.Combine(GetMusicFolderPath(), connect2Folder);
                }

                if (!Directory.Exists(Settings.Default.DefaultVideoDir))
                {
                    Settings.Default.DefaultVideoDir = Path.Combine(GetVideoFolderPath(), connect2Folder);
                }

                if (!Directory.Exists(Settings.Default.DefaultPhoneFilesDir))
                {
                    Settings.Default.DefaultPhoneFilesDir = Path.Combine(GetPhoneFilesFolderPath(), connect2Folder);
                }

                // set first run to false.
                Settings.Default.FirstRun = false;

                // save settings
                Settings.Default.Save();
            }
        }

        private static bool FirstRun
        {
            get { return Settings.Default.FirstRun; }
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Unlike Name and the folder setters, this setter saves at once.
        /// </summary>
        public bool IsReportNetworkInfo
        {
            get { return Settings.Default.IsReportNetworkInfo; }
            set
            {
                Settings.Default.IsReportNetworkInfo = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// If the stored folder cannot be created, for example on a removed drive, the download
        /// default under the user profile is created instead and saved. A failure to create that
        /// fallback throws to the caller.
        /// </summary>
        public string DefaultDir
        {
            get
            {
                if (!Directory.Exists(Settings.Default.DefaultDir))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.DefaultDir);
                    }
                    catch
                    {
                        var defaultDir = GetDownloadFolderPath();
                        if (!Directory.Exists(defaultDir))
                        {
                            Directory.CreateDirectory(defaultDir);
                        }

                        Settings.Default.DefaultDir = defaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultDir;
            }
            // An existing folder gets the Connect2 subfolder appended. For example "D:\Files"
            // becomes "D:\Files\Connect2". Any other value resets to the download default without
            // the subfolder. Nothing is saved until Save is called.
            set
            {
                if (Directory.Exists(value))
                {
                    Settings.Default.DefaultDir = Path.Combine(value, connect2Folder);
                }
                else
                {
                    Settings.Default.DefaultDir =  GetDownloadFolderPath();
                }
            }
        }

        /// <summary>
        /// The change is kept in memory only; call Save to persist it and notify UserInfoChanged
        /// listeners.
        /// </summary>
        public string Name
        {
            get { return Settings.Default.Name; }
            set { Settings.Default.Name = value; }
        }

        public string ID
        {
            get { return Settings.Default.ID; }
        }
        
        /// <summary>
        /// Saves as soon as it is set, like IsReportNetworkInfo.
        /// </summary>
        public bool IsCollelctMetrics
        {
            get { return Settings.Default.IsCollelctMetrics; }
            set {
                Settings.Default.IsCollelctMetrics = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Taken from the executing assembly, so it reports the version of the assembly holding
        /// this class.
        /// </summary>
        public Version Version
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Reads the string value Channel from a fixed HKLM key. It returns "undefined" when the
        /// key or the value is absent.
        /// </summary>
        public string Channel
        {
            get
            {
                var channel = "undefined";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fabrikam\\Connect2"))
                {
                    if (key?.GetValue("Channel") != null)
                    {
                        channel = key.GetValue("Channel").ToString();
                    }
                }
                return channel;
            }
        }
        /// <summary>
        /// Takes the Version property of the first Win32_ComputerSystemProduct instance returned by
        /// WMI, and returns an empty string if there is none.
        /// </summary>
        public string DefaultModel
        {
            get
            {
                string model = string.Empty;

                using (ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct"))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            model = mo["Version"].ToString();
                            break;
                        }
                    }
                }

                return model;
            }
        }

        /// <summary>
        /// The folder is the Connect2\Thumbnail subfolder of the user's temp path. It is created on
        /// each read if missing, and is never stored in settings.
        /// </summary>
        public string DefaultThumbnailPath
        {
            get
            {
                string thumbnailFolder = Path.Combine(Path.GetTempPath(), connect2Folder);
                thumbnailFolder = Path.Combine(thumbnailFolder, connect2Thumbnail);

                if (!Directory.Exists(thumbnailFolder))
                {
                    Directory.CreateDirectory(thumbnailFolder);
                }

                return thumbnailFolder;
            }
        }

        public string DefaultThumbnailSuffix
        {
            get
            {
                return connect2ThumbSuffix;
            }
        }

        /// <summary>
        /// Same recover-or-fallback pattern as DefaultDir, with Pictures\Connect2 under the user
        /// profile as the fallback.
        /// </summary>
        public string DefaultPicturesPath
        {
            get
            {
                if (!Directory.Exists(Settings.Default.DefaultPicturesDir))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.DefaultPicturesDir);
                    }
                    catch
                    {
                        var defaultDir = Path.Combine(GetPictureFolderPath(), connect2Folder);
                        if (!Directory.Exists(defaultDir))
                        {
                            Directory.CreateDirectory(defaultDir);
                        }

                        Settings.Default.DefaultPicturesDir = defaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultPicturesDir;
            }
            set
            {
                // An existing "D:\Media" is stored as "D:\Media\Connect2". A path that does not
                // exist is stored as the profile's Pictures\Connect2 instead.
                Settings.Default.DefaultPicturesDir = Path.Combine(Directory.Exists(value) ? value : GetPictureFolderPath(), connect2Folder);
            }
        }

        /// <summary>
        /// Same pattern as DefaultPicturesPath, using the profile's Music folder.
        /// </summary>
        public string DefaultMusicPath
        {
            get
            {
                if (!Directory.Exists(Settings.Default.DefaultMusicsDir))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.DefaultMusicsDir);
                    }
                    catch
                    {
                        var defaultDir = Path.Combine(GetMusicFolderPath(), connect2Folder);
                        if (!Directory.Exists(defaultDir))
                        {
                            Directory.CreateDirectory(defaultDir);
                        }

                        Settings.Default.DefaultMusicsDir = defaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultMusicsDir;
            }
            set
            {
                Settings.Default.DefaultMusicsDir = Path.Combine(Directory.Exists(value) ? value : GetMusicFolderPath(), connect2Folder);
            }
        }

        /// <summary>
        /// Same pattern as DefaultPicturesPath, using the profile's Videos folder.
        /// </summary>
        public string DefaultVideosPath
        {
            get
            {
                if (!Directory.Exists(Settings.Default.DefaultVideoDir))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.DefaultVideoDir);
                    }
                    catch
                    {
                        var defaultDir = Path.Combine(GetVideoFolderPath(), connect2Folder);
                        if (!Directory.Exists(defaultDir))
                        {
                            Directory.CreateDirectory(defaultDir);
                        }

                        Settings.Default.DefaultVideoDir = defaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultVideoDir;
            }
            set
            {
                Settings.Default.DefaultVideoDir = Path.Combine(Directory.Exists(value) ? value : GetVideoFolderPath(), connect2Folder);
            }
        }

        /// <summary>
        /// The fallback here is the profile's C2PhoneFiles folder itself, without the Connect2
        /// subfolder that the first-run setup appends.
        /// </summary>
        public string DefaultPhoneFilesPath
        {
            get
            {
                if (!Directory.Exists(Settings.Default.DefaultPhoneFilesDir))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.DefaultPhoneFilesDir);
                    }
                    catch
                    {
                        var defaultDir = GetPhoneFilesFolderPath();
                        if (!Directory.Exists(defaultDir))
                        {
                            Directory.CreateDirectory(defaultDir);
                        }

                        Settings.Default.DefaultPhoneFilesDir = defaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultPhoneFilesDir;
            }
            set
            {
                // Unlike the other folder setters, an existing value is stored as given, with no
                // subfolder appended.
                Settings.Default.DefaultPhoneFilesDir = Directory.Exists(value) ? value : GetPhoneFilesFolderPath();
            }
        }

        public OS HostedOS
        {
            get
            {
                return OS.Windows;
            }
        }

        public DeviceType HostedDeviceType
        {
            get
            {
                return DeviceType.Desktop;
            }
        }

        public event EventHandler UserInfoChanged;

        /// <summary>
        /// Persists every pending in-memory change and then notifies listeners with a null
        /// EventArgs.
        /// </summary>
        public void Save()
        {
            Settings.Default.Save();
            UserInfoChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Discards unsaved in-memory changes by reloading the stored values.
        /// </summary>
        public void Reload()
        {
            Settings.Default.Reload();
        }

        /// <summary>
        /// Wraps the shell32 SHGetFolderPath call that the Get*FolderPath helpers use to find the
        /// user profile directory.
        /// </summary>
        private class EnvironmentExtension
        {
            [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, BestFitMapping = false)]
            internal static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, [System.Runtime.InteropServices.Out] StringBuilder lpszPath);

            public static string UserProfile
            {
                get
                {
                    var returnValue = string.Empty;
                    const int MAX_PATH = 260;
                    var sbPath = new StringBuilder(MAX_PATH);
                    // The buffer holds up to MAX_PATH (260) characters, the size this API expects
                    // for its output path.
                    var result = SHGetFolderPath(IntPtr.Zero, 0x0028, IntPtr.Zero, 0, sbPath);
                    // A negative HRESULT means failure, and the property then returns an empty
                    // string instead of throwing.
                    if (result >= 0)
                    {
                        returnValue = sbPath.ToString();
                    }

                    return returnValue;
                }
            }
        }

        /// <summary>
        /// Each Get*FolderPath helper joins the profile path with a fixed child folder name.
        /// </summary>
        private static string GetDownloadFolderPath()
        {
            return Path.Combine(EnvironmentExtension.UserProfile, "C2PCFiles");
        }

        private static string GetPictureFolderPath()
        {
            return Path.Combine(EnvironmentExtension.UserProfile, "Pictures");
        }

        private static string GetMusicFolderPath()
        {
            return Path.Combine(EnvironmentExtension.UserProfile, "Music");
        }

        private static string GetVideoFolderPath()
        {
            return Path.Combine(EnvironmentExtension.UserProfile, "Videos");
        }

        private static string GetPhoneFilesFolderPath()
        {
            return Path.Combine(EnvironmentExtension.UserProfile, "C2PhoneFiles");
        }

        private static string GetDocumentsFolderPath()
        {
            return Path.Combine(EnvironmentExtension.UserProfile, "Documents");
        }

        /// <summary>
        /// Migrate the old setting in norvomex to new name.
        /// </summary>
        private static void MigrateNorvomexSettings()
        {
            // The old file sits under the local application data folder. Its absence means there
            // is nothing to migrate.
            var oldConfigFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Fabrikam\\Connect2\\TempSetting.xml");
            if (File.Exists(oldConfigFilePath))
            {
                var doc = new XmlDocument();
                // A null resolver stops the document from fetching external entities or DTDs while
                // it is loaded.
                doc.XmlResolver = null;

                doc.Load("file://" + oldConfigFilePath);
                // Only the trimmed /Configuration/UserName text is carried over.
                var nameNode = doc.SelectSingleNode("/Configuration/UserName");
                if (nameNode != null)
                {
                    Settings.Default.Name = nameNode.InnerText.Trim();
                }

                Settings.Default.Save();

                // The file is deleted after saving, so the migration cannot run again.
                File.Delete(oldConfigFilePath);
            }
        }
        #endregion
    }
}
