/*
 * Exercises the quality statistics library and MetricManager against MetricsHost's loopback
 * server. The cases are offline caching and replay, opt-out, a subscription whose signature no
 * longer matches, a server error, a registry policy, corrupt settings files, a cancelled replay
 * and a report sent through MetricManager. Each test builds its own MetricsHost and disposes of
 * it, which restores the library's subscription address and data folder. A test that calls
 * host.Start only later first runs with nothing listening on the port, so the download fails and
 * events are cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Connect2.Foundation.Metrics;
using Evritra.QualityStats;
using Evritra.QualityStats.CoreTypes;
using Evritra.QualityStats.Services.Xml;
using Microsoft.Win32;
using Xunit;

namespace Connect2.Tests
{
    public class MetricsTests
    {
        /// <summary>
        /// The flag Initialize returns in each test here where no usable subscription is obtained:
        /// port closed, file rejected or server error.
        /// </summary>
        private const int UnableToDownloadSubscriptionFile = EvritraQualityStats.ErrorFlags.UnableToDownloadSubscriptionFile;

        [Fact]
        public void EventCachedOfflineIsSentWithTheNextOnceTheSubscriptionPointsToTheCollector()
        {
            using (var host = new MetricsHost())
            {
                var stats = host.Create();
                // The server is not started yet, so the download finds nothing listening and the
                // event can only be cached.
                Assert.Equal(UnableToDownloadSubscriptionFile, stats.Initialize());
                Assert.Equal(LogEventStatus.Cached, stats.LogEventWaited("Offline", new Dictionary<string, string> { { "Detail", "first" } }, "Test"));
                Assert.True(stats.DoesCacheContainData());

                host.Start(host.Subscription("C2Test"));
                Assert.Equal(LogEventStatus.SuccessfullySent, stats.LogEventWaited("Online", null));

                Assert.False(stats.DoesCacheContainData());
                // The new event arrives before the cached one on both collector paths; e_cat and
                // e_data carry the category and dictionary given when Offline was logged.
                Assert.Equal(new[] { "Online", "Offline" }, host.Events("google").Select(e => (string)e["e_name"]));
                Assert.Equal(new[] { "Online", "Offline" }, host.Events("ludp").Select(e => (string)e["e_name"]));
                var offline = host.Events("google")[1];
                Assert.Equal("Test", (string)offline["e_cat"]);
                Assert.Equal("first", (string)offline["e_data"]["Detail"]);
            }
        }

        [Fact]
        public void OptingOutClearsTheCacheAndDisablesMetrics()
        {
            using (var host = new MetricsHost())
            {
                var stats = host.Create();
                Assert.Equal(LogEventStatus.Cached, stats.LogEventWaited("BeforeOptOut", null));
                Assert.True(stats.AreMetricsEnabled());

                // Opting out both deletes the cached BeforeOptOut event and turns metrics off,
                // after which logging reports NotSent and caches nothing.
                stats.SetUserOptInState(false);

                Assert.False(stats.DoesCacheContainData());
                Assert.False(stats.AreMetricsEnabled());
                Assert.Equal(SettingReason.DisabledByUserSetting, stats.GetOptInSettingLocation());
                Assert.Equal(LogEventStatus.NotSent, stats.LogEventWaited("AfterOptOut", null));
                Assert.False(stats.DoesCacheContainData());
            }
        }

        [Fact]
        public void DownloadedSubscriptionFailingTheSignatureCheckIsNotUsed()
        {
            using (var host = new MetricsHost())
            {
                // Tampered replaces the ludp URL after signing, so the signature no longer covers
                // the content.
                host.Start(host.Subscription("C2Test", tampered: true));
                var stats = host.Create();

                Assert.Equal(UnableToDownloadSubscriptionFile, stats.Initialize());
                Assert.True(host.SubscriptionRequests > 0);
                // The rejected file is not saved in the data folder and GetSettings stays null, so
                // events are cached and neither collector receives any.
                Assert.False(File.Exists(Path.Combine(host.DataFolder, "subscription-1.2.xml")));
                Assert.Null(stats.GetSettings());
                Assert.Equal(LogEventStatus.Cached, stats.LogEventWaited("Untrusted", null));
                Assert.Empty(host.Events("google"));
                Assert.Empty(host.Events("ludp"));
            }
        }

        [Fact]
        public void SubscriptionServerErrorIsAFailedDownload()
        {
            using (var host = new MetricsHost())
            {
                // Set before Start, so every request gets a 500 status even though the body is a
                // valid file.
                host.SubscriptionStatus = HttpStatusCode.InternalServerError;
                host.Start(host.Subscription("C2Test"));

                Assert.Equal(UnableToDownloadSubscriptionFile, host.Create().Initialize());
                Assert.True(host.SubscriptionRequests > 0);
            }
        }

        [Fact]
        public void PolicyDisablesMetricsBeforeAnySubscriptionIsDownloaded()
        {
            using (var host = new MetricsHost())
            {
                var stats = host.Create();
                stats.SetUserOptInState(true);
                Assert.True(stats.AreMetricsEnabled());
                // The policy value overrides the opt-in given just before, and
                // GetOptInSettingLocation names the policy as the reason.
                using (var policy = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Evritra\QualityStats"))
                {
                    policy.SetValue("ReportUsageStatistics", "Disabled");
                    try
                    {
                        Assert.False(stats.AreMetricsEnabled());
                        Assert.Equal(SettingReason.DisabledByPolicy, stats.GetOptInSettingLocation());
                    }
                    finally
                    {
                        // Removed in finally so that a failed assertion does not leave metrics
                        // disabled for the tests that follow.
                        policy.DeleteValue("ReportUsageStatistics");
                    }
                }
            }
        }

        [Fact]
        public void UnreadableSettingsFilesLeaveTheSettingsLocksFree()
        {
            using (var host = new MetricsHost())
            {
                Directory.CreateDirectory(host.DataFolder);
                File.WriteAllText(Path.Combine(host.DataFolder, "Settings.xml"), "<QualityStatsSystemSettings");
                File.WriteAllText(Path.Combine(host.DataFolder, "UserSettings.xml"), "<QualityStatsUserSettings");
                var stats = host.Create();
                Assert.Equal(UnableToDownloadSubscriptionFile, stats.Initialize());
                stats.AreMetricsEnabled();

                // Another thread takes the same named locks.
                var other = new Thread(() => host.Create().Initialize()) { IsBackground = true };
                other.Start();
                // A second instance takes the same named locks on another thread; if the failed
                // settings reads had left one held, its Initialize would block and the join would
                // time out.
                Assert.True(other.Join(TransferLoopback.Timeout));
            }
        }

        [Fact]
        public void XmlStringReadsBackTheValuesItWrote()
        {
            // The value holds an ampersand, angle brackets and quotes, all of which XML must
            // escape, so the round trip checks escaping as well as parsing.
            var values = new Dictionary<string, string> { { "Detail", "a & <b> \"c\"" } };

            Assert.Equal(values, XmlString.ToDictionary(XmlString.FromDictionary(values)));
        }

        [Fact]
        public void CancelStopsACacheReplayWithoutLosingTheUnsentEvents()
        {
            using (var host = new MetricsHost())
            {
                var stats = host.Create();
                for (int i = 0; i < 12; i++)
                {
                    Assert.Equal(LogEventStatus.Cached, stats.LogEventWaited("Backlog" + i, null));
                }
                // Cancel comes before the server starts. Per the assertions below, the first
                // FlushCache sends two records, returns false and keeps the rest cached, and the
                // second sends the remaining ten.
                stats.Cancel();
                host.Start(host.Subscription("C2Test"));

                // The replay sends from the newest and stops at its first pause, after two records.
                Assert.False(stats.FlushCache());
                Assert.Equal(2, host.Events("google").Count);
                Assert.True(stats.DoesCacheContainData());

                Assert.True(stats.FlushCache());
                // Both sides are sorted because the replay goes newest first; the comparison shows
                // each of the twelve names arrived exactly once.
                Assert.Equal(Enumerable.Range(0, 12).Select(i => "Backlog" + i).OrderBy(n => n), host.Events("google").Select(e => (string)e["e_name"]).OrderBy(n => n));
                Assert.False(stats.DoesCacheContainData());
            }
        }

        [Fact]
        public void ReportFeatureThroughMetricManagerReachesTheCollector()
        {
            // The manager's own user folder: whichever of its levels the test creates is removed.
            string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra");
            // Descends into each level only while the current folder exists, so userFolder ends at
            // the first missing level, or at QualityStats when all exist.
            foreach (string level in new[] { "Connect2", "QualityStats" })
            {
                if (Directory.Exists(userFolder))
                {
                    userFolder = Path.Combine(userFolder, level);
                }
            }
            bool userFolderExisted = Directory.Exists(userFolder);
            using (var host = new MetricsHost())
            {
                try
                {
                    host.Start(host.Subscription("Connect2"));
                    var manager = new MetricManager();
                    // The app's events of earlier tests, cached under the same app, would be sent
                    // after this one (an earlier sync's "Sync" among them): opting out drops them.
                    manager.IsEnabled = false;
                    manager.IsEnabled = true;

                    manager.ReportFeature("Sync", "Sync", MetricManager.SyncType.ManualSync.ToString());

                    // ReportFeature gives no result to wait on, so the server is polled for up to
                    // ten seconds.
                    Assert.True(host.WaitFor(() => host.Events("google").Any(e => (string)e["e_name"] == "Sync")));
                    var sync = host.Events("google").Single(e => (string)e["e_name"] == "Sync");
                    Assert.Equal("Sync", (string)sync["e_cat"]);
                    Assert.Equal("ManualSync", (string)sync["e_subcat"]);
                }
                finally
                {
                    // Deleted only when absent before the test, so a folder that was already there
                    // is left alone.
                    if (!userFolderExisted && Directory.Exists(userFolder))
                    {
                        Directory.Delete(userFolder, true);
                    }
                }
            }
        }
    }
}
