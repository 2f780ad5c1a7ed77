/*
 * Tests LAN discovery as the locator's IDiscovery, over loopback. A peer PC's broadcasts bring it
 * online and take it offline, and a phone's probe on the mobile port gets the local device's
 * reply. Each test starts through StartListen, which waits for the new sockets, and stops
 * listening (and broadcasting) in finally, so the next test can bind the ports again. The two
 * probe tests advertise, so they run only where PrivateNetworkFact allows.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CommonServiceLocator;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Models.Protocol;
using Connect2.Util;
using Connect2.ViewModels;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// LAN discovery as the locator joins it. Peers and phones send from 127.0.0.2.
    /// </summary>
    public class DiscoveryTests
    {
        private static readonly IPAddress PeerAddress = IPAddress.Parse("127.0.0.2");

        private readonly IDiscovery discovery;

        public DiscoveryTests()
        {
            // Creating the locator joins the model graph; discovery is then the locator's own
            // instance.
            new ViewModelLocator();
            discovery = ServiceLocator.Current.GetInstance<IDiscovery>();
        }

        [Fact]
        public void PeerBroadcastBringsThePeerOnlineAndItsOfflineRemovesIt()
        {
            // The listener raises events on its own thread; the blocking collection lets Announce
            // wait for them with a timeout.
            var events = new BlockingCollection<(Device Device, DeviceState State)>();
            // Kept in a variable so the same delegate can be unsubscribed in finally.
            Action<Device, DeviceState> handler = (device, state) => events.Add((device, state));
            var peer = new Device { ID = "discovery-test-pc", UserName = "Peer PC", OS = OS.Windows, OSVersion = new Version(10, 0, 0, 0), Type = DeviceType.Desktop };
            discovery.DeviceStatusChanged += handler;
            StartListen();
            try
            {
                using (var sender = new UdpClient(new IPEndPoint(PeerAddress, 0)))
                {
                    var online = Announce(sender, peer, DeviceState.Online, events);
                    Assert.Equal("Peer PC", online.UserName);
                    Assert.Equal("127.0.0.2", online.IPAddress);
                    // The sender's port is ephemeral, so this shows the remote endpoint uses the
                    // fixed broadcast port, not the packet's source port.
                    Assert.Equal(LANDiscovery.UdpBroadcastPort, online.CurrentRemote.Port);

                    Announce(sender, peer, DeviceState.Offline, events);
                    // Removed: the next Online announcement adds it anew.
                    Announce(sender, peer, DeviceState.Online, events);
                    // A second Offline shows the re-added peer is removed again.
                    Announce(sender, peer, DeviceState.Offline, events);
                }
            }
            finally
            {
                discovery.DeviceStatusChanged -= handler;
                discovery.StopListening();
            }
        }

        [PrivateNetworkFact]
        public void PhoneProbeOnTheMobilePortGetsAReply()
        {
            StartListen();
            discovery.StartBroadcast();
            try
            {
                var reply = Probe();
                Assert.NotNull(reply);
                // The reply announces the local device: its ID, IsBack set, and this machine's OS
                // version.
                Assert.Equal(ServiceLocator.Current.GetInstance<LocalDevice>().ID, reply.ID);
                Assert.True(reply.IsBack);
                Assert.Equal(Environment.OSVersion.Version, reply.OSVersion);
            }
            finally
            {
                discovery.StopBroadcasting();
                discovery.StopListening();
            }
        }

        [PrivateNetworkFact]
        public void ResetAfterStopBroadcastingDoesNotAdvertiseAgain()
        {
            StartListen();
            discovery.StartBroadcast();
            try
            {
                Assert.NotNull(Probe());
                // Reset after the stop must not bring advertising back, so the next probe gets no
                // reply.
                discovery.StopBroadcasting();
                ((LANDiscovery)discovery).Reset();

                Assert.Null(Probe());
            }
            finally
            {
                discovery.StopBroadcasting();
                discovery.StopListening();
            }
        }

        /// <summary>
        /// Starts listening and waits (5 s at most) until both listeners hold the sockets they open
        /// on their workers: StopListening closes the sockets its fields hold, so a stop before
        /// that meets null, or an earlier test's socket, and leaves the new one bound.
        /// </summary>
        private void StartListen()
        {
            // The private socket fields are read by reflection, as StartListen's doc describes.
            var fields = new[] { "listenerClient", "mobileListenerClient" }.Select(name => typeof(LANDiscovery).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)).ToArray();
            // Snapshot taken before the start, so an earlier test's socket is not mistaken for the
            // new one.
            var before = fields.Select(field => field.GetValue(discovery)).ToArray();
            discovery.StartListen();
            var end = DateTime.UtcNow.AddSeconds(5);
            // Loops until each field is non-null and differs from its snapshot, or until 5 s pass;
            // on timeout it returns without failing.
            while (fields.Where((field, i) => field.GetValue(discovery) == null || field.GetValue(discovery) == before[i]).Any() && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends the peer's broadcast until the listener reports the peer in that state (5 s at most).
        /// </summary>
        private static Device Announce(UdpClient sender, Device peer, DeviceState state, BlockingCollection<(Device Device, DeviceState State)> events)
        {
            // The state is set before serializing, so the broadcast carries it.
            peer.State = state;
            var data = Encoding.UTF8.GetBytes(Convertor.ToJson(new BroadcastMessage(peer)));
            // Up to 25 sends, each followed by waits of up to 200 ms, for about 5 s in all.
            for (var i = 0; i < 25; i++)
            {
                sender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, LANDiscovery.UdpBroadcastPort));
                (Device Device, DeviceState State) raised;
                // Events for other devices are taken and dropped while waiting for this peer.
                while (events.TryTake(out raised, 200))
                {
                    if (raised.Device.ID == peer.ID)
                    {
                        // The first event for this peer must already be in the announced state.
                        Assert.Equal(state, raised.State);
                        return raised.Device;
                    }
                }
            }

            throw new TimeoutException("no " + state + " event for " + peer.ID);
        }

        /// <summary>
        /// A phone's probe to the mobile port: the reply, or null after 2 s.
        /// </summary>
        private static BroadcastMessage Probe()
        {
            var phone = new Device { ID = "discovery-test-phone", UserName = "Phone", State = DeviceState.Online, OS = OS.Android, OSVersion = new Version(9, 0), Type = DeviceType.Mobile };
            var data = Encoding.UTF8.GetBytes(Convertor.ToJson(new BroadcastMessage(phone)));
            using (var client = new UdpClient(new IPEndPoint(PeerAddress, 0)))
            {
                // A 200 ms receive timeout makes Receive throw SocketException when no reply
                // comes, and the loop sends again.
                client.Client.ReceiveTimeout = 200;
                // Ten tries at 200 ms each give the 2 s limit.
                for (var i = 0; i < 10; i++)
                {
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, LANDiscovery.MobileUdpBroadcastPort));
                    try
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        return Convertor.FromJson<BroadcastMessage>(Encoding.UTF8.GetString(client.Receive(ref remote)));
                    }
                    catch (SocketException)
                    {
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// A fact that broadcasts (LAN discovery advertising): it runs only where .ci/run gives the tests a
    /// private network namespace (C2_PRIVATE_NETWORK=1), so that nothing leaves the machine.
    /// </summary>
    public sealed class PrivateNetworkFactAttribute : FactAttribute
    {
        public PrivateNetworkFactAttribute()
        {
            // The skip reason is set in the constructor, so xUnit reports the test as skipped
            // unless the variable is exactly "1".
            if (Environment.GetEnvironmentVariable("C2_PRIVATE_NETWORK") != "1")
            {
                Skip = "broadcasts: runs only in a private network namespace (C2_PRIVATE_NETWORK=1)";
            }
        }
    }
}
