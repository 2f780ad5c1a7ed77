/*
 * Declares system-wide settings (the subscription download interval and dates) and per-user
 * settings (opt-in and session data) twice. The interfaces expose typed values, while the classes
 * that mirror the two XML files hold every value as a string, so values read from the files must
 * be parsed before they fill the interfaces.
 */
namespace Evritra.QualityStats.Services.Settings
{
    using System;

    internal interface ISystemSettingsManager
    {
        uint NumberofDaysBetweenSubscriptionFileDownloads { get; set; }

        DateTime SubscriptionFileLastModified { get; set; }

        DateTime SubscriptionFileLastChecked { get; set; }
    }

    internal interface IUserSettingsManager
    {
        bool UserOptedIn { get; set; }

        string SessionID { get; set; }

        string SessionCreated { get; set; }

        string LastEventLogged { get; set; }
    }

    /// <summary>
    /// The contents of Settings.xml in the system data folder.
    /// </summary>
    public class QualityStatsSystemSettings
    {
        /// <summary>
        /// A string here, unlike the uint in ISystemSettingsManager, so an empty or unparsable
        /// value can still be held.
        /// </summary>
        public string NumberofDaysBetweenSubscriptionFileDownloads { get; set; }

        public string SubscriptionFileLastModified { get; set; }

        public string SubscriptionFileLastChecked { get; set; }
    }

    /// <summary>
    /// The contents of UserSettings.xml in the user data folder.
    /// </summary>
    public class QualityStatsUserSettings
    {
        /// <summary>
        /// Creating the session section up front means a new settings object never has a null
        /// SessionInformation.
        /// </summary>
        public QualityStatsUserSettings()
        {
            SessionInformation = new SessionInformation();
        }

        public string UserOptedIn { get; set; }

        public SessionInformation SessionInformation { get; set; }
    }

    public class SessionInformation
    {
        public string SessionID { get; set; }

        public string SessionCreated { get; set; }

        public string LastEventLogged { get; set; }
    }
}
