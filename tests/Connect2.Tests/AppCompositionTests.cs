using System;
using System.IO;
using CommonServiceLocator;
using Connect2.Foundation.Metrics;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Security;
using Connect2.Util;
using Connect2.ViewModels;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// The program joins its model by creating the ViewModelLocator (App.xaml declares it).
    /// </summary>
    public class AppCompositionTests
    {
        [Fact]
        public void LocatorJoinsTheModelGraph()
        {
            var viewModels = new ViewModelLocator();
            var locator = ServiceLocator.Current;

            var sharable = locator.GetInstance<ISharable>();
            Assert.IsType<Connect2Manager>(sharable);
            Assert.Same(sharable, locator.GetInstance<ISharable>());
            Assert.IsType<LANDiscovery>(locator.GetInstance<IDiscovery>());
            Assert.IsType<PeerMobileIDManager>(locator.GetInstance<ITrustDeviceCollection>());
            Assert.IsType<AutoSyncSettingManager>(locator.GetInstance<IAutoSyncCollection>());
            Assert.NotNull(locator.GetInstance<MetricManager>());
            Assert.NotNull(locator.GetInstance<SecureManager>().HotspotPassphrase);

            // The device ID is made on first run and kept; the local device carries it.
            var config = locator.GetInstance<Configuration>();
            Assert.Matches("^[0-9a-f]{32}$", config.ID);
            Assert.Equal(config.ID, locator.GetInstance<LocalDevice>().ID);

            // The receive folders lie under the home folder, which the shell32 stand-in gives.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/') + "/";
            foreach (var folder in new[] { config.DefaultDir, config.DefaultPicturesPath, config.DefaultMusicPath, config.DefaultVideosPath, config.DefaultPhoneFilesPath })
            {
                Assert.StartsWith(home, folder);
                Assert.True(Directory.Exists(folder), folder);
            }

            // The view models that touch no WPF type resolve here too.
            Assert.Equal(config.Name, viewModels.Setting.Name);
            Assert.Equal(config.IsCollelctMetrics, viewModels.Metrics.IsCollelctMetrics);
        }
    }
}
