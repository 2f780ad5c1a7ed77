namespace Evritra.QualityStats
{
    using System.Collections.Generic;
    using Evritra.QualityStats.CoreTypes;

    /// <summary>
    /// The collector's public operations.
    /// </summary>
    public interface IEvritraQualityStats
    {
        bool FlushCache();

        bool DoesCacheContainData();

        int Initialize(bool threaded = false);

        LogEventStatus LogEventWaited(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.Normal);

        void LogEvent(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.Normal);

        void Cancel();

        void ResetSession();

        Dictionary<string, string> GetSettings();

        void SetUserOptInState(bool optedIn);

        bool AreMetricsEnabled();

        SettingReason GetOptInSettingLocation();

        bool CanUserChangeOptinSetting();
    }
}
