using System.Collections.Generic;
using System.Reflection;
using Evritra.QualityStats;

namespace Connect2.Foundation.Metrics
{
    /// <summary>
    /// The app's usage metrics, logged through the quality-statistics library. The library decides
    /// from the user's opt-in and the subscription whether an event is sent or cached; events are
    /// logged on its background workers, so no call here waits for the network.
    /// </summary>
    public class MetricManager
    {
        private const string AppName = "Connect2";
        private const string AppId = "Connect2";
        private const string InstallFolder = "Connect2";

        private readonly EvritraQualityStats qualityStats;

        public enum SyncType
        {
            Auto,
            ManualSync
        }

        public MetricManager()
        {
            Assembly app = Assembly.GetEntryAssembly() ?? typeof(MetricManager).Assembly;
            qualityStats = new EvritraQualityStats(AppName, app.GetName().Version.ToString(), InstallFolder, AppId);
        }

        /// <summary>
        /// Whether metrics are collected; setting it records the user's opt-in (opting out drops
        /// the cached events).
        /// </summary>
        public bool IsEnabled
        {
            get { return qualityStats.AreMetricsEnabled(); }
            set { qualityStats.SetUserOptInState(value); }
        }

        public void Launch()
        {
            qualityStats.LogEvent("Launch", null, "App");
        }

        /// <summary>
        /// Reports whether the hotspot started: true, false, or null when it is not known yet.
        /// </summary>
        public void CreateSoftAp(bool? started)
        {
            string result = started.HasValue ? started.Value.ToString() : "Unknown";
            qualityStats.LogEvent("CreateSoftAp", new Dictionary<string, string> { { "Started", result } }, "Network");
        }

        public void ReportNetworkType(string networkType)
        {
            qualityStats.LogEvent("NetworkType", new Dictionary<string, string> { { "Type", networkType } }, "Network");
        }

        public void ReportFeature(string feature, string category, string subCategory)
        {
            qualityStats.LogEvent(feature, null, category, subCategory);
        }
    }
}
