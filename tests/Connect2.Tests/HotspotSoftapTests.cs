/*
 * Tests the Wi-Fi Direct hotspot in two ways: through the Connect2.Softap manager, loaded by name
 * and used only through HostedNetworkManagerBase, and through SoftApSwitcher. The status events of
 * the manager's private advertisement publisher show that a new SSID set while running restarts
 * the broadcast. The switcher tests cover turning on and off, and a repeated TurnOn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;
using Norvomex.Softap.COM;
using Windows.Devices.WiFiDirect;
using Xunit;

namespace Connect2.Tests
{
    public class HotspotSoftapTests
    {
        [Fact]
        public void SoftapLoadedByNameStartsAppliesANewSsidAndStops()
        {
            // As NetworkManager does: the assembly by name, the type by name, the shared base.
            var type = Assembly.Load("Connect2.Softap").GetType("Connect2.Softap.HostedNetworkManager");
            // Built with its parameterless constructor, then cast to the shared base, so a type
            // that no longer derives from it fails here.
            var manager = (HostedNetworkManagerBase)Activator.CreateInstance(type);
            var publisher = (WiFiDirectAdvertisementPublisher)type
                .GetField("publisher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            var seen = new List<WiFiDirectAdvertisementPublisherStatus>();
            publisher.StatusChanged += (s, e) => seen.Add(e.Status);

            // Stopped first so the test begins from idle, whatever state the publisher starts in.
            manager.StopHostedNetwork();
            manager.SetHostedNetworkName("CTHS_first");
            manager.SetHostedNetworkKey("passphrase1");
            Assert.True(manager.StartHostedNetwork());
            Assert.Equal(NativeMethods.WlanHostedNetworkState.Active, manager.GetHostedNetworkStatus());
            Assert.Equal("CTHS_first", manager.GetHostedNetworkName());
            Assert.Equal("passphrase1", manager.GetHostedNetworkKey());

            // Events from the first start are dropped, so only the transitions of the restart are
            // compared.
            seen.Clear();
            manager.SetHostedNetworkName("CTHS_second");
            Assert.True(manager.StartHostedNetwork());
            // the running publisher is restarted to broadcast the new SSID
            Assert.Equal("Stopped,Started", string.Join(",", seen));
            // Reading the advertisement's legacy settings shows the new name reached the publisher
            // itself, not only the manager's getter.
            Assert.Equal("CTHS_second", publisher.Advertisement.LegacySettings.Ssid);

            Assert.True(manager.StopHostedNetwork());
            Assert.Equal(NativeMethods.WlanHostedNetworkState.Idle, manager.GetHostedNetworkStatus());
            manager.Dispose();
        }

        [Fact]
        public void SwitcherTurnsOnWithTheSsidAndOffToIdle()
        {
            using (var switcher = new SoftApSwitcher())
            {
                Assert.Equal(SoftApStatus.Running, switcher.TurnOn("NorvomexAp", "passphrase1"));
                Assert.Equal("NorvomexAp", switcher.GetActiveSsid());

                Assert.Equal(SoftApStatus.Idle, switcher.TurnOff());
                Assert.Equal(SoftApStatus.Idle, switcher.GetStatus());
                Assert.Null(switcher.GetActiveSsid());
            }
        }

        [Fact]
        public void SwitcherAlreadyRunningKeepsReportingTheBroadcastSsid()
        {
            using (var switcher = new SoftApSwitcher())
            {
                switcher.TurnOn("NorvomexAp", "passphrase1");

                // TurnOn still reports Running, yet the active SSID stays the first one, so a new
                // name and key are not applied while the hotspot is on.
                Assert.Equal(SoftApStatus.Running, switcher.TurnOn("OtherAp", "passphrase2"));
                Assert.Equal("NorvomexAp", switcher.GetActiveSsid());
            }
        }
    }
}
