/*
 * Finds other devices on the local network by exchanging UTF-8 JSON BroadcastMessage packets over
 * UDP. Port 55255 is the desktop channel: this device advertises there, listens there, and keeps
 * the senders it hears in peers. Port 55256 is the mobile channel: this device sends a short burst
 * of broadcasts there, and while advertising it answers mobile broadcasts, but mobile senders are
 * never added to peers. The peers map is filled by the 55255 listener through HandleStatusChanged
 * and swept by a timer; DeviceStatusChanged reports each join and leave. StartBroadcast must build
 * the per-address send sockets before the broadcaster workers start, and a DeviceInfoChanged event
 * rebuilds them through Reset.
 */
using Connect2.Models.Core;
using Connect2.Models.Network;
using Connect2.Models.Protocol;
using Connect2.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace Connect2.Models.Discovery
{
    public class LANDiscovery : IDiscovery, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Desktop discovery port. Send clients bind to it on each local address, the main listener
        /// binds to it on the wildcard address, and desktop broadcasts, Offline notices and
        /// listener replies are sent to it.
        /// </summary>
        public const int UdpBroadcastPort = 55255;
        public const int MobileUdpBroadcastPort = 55256;

        /// <summary>
        /// One send socket per usable local endpoint, rebuilt by InitSendClients. Both broadcasters
        /// and StopBroadcasting iterate over it.
        /// </summary>
        private List<UdpClient> _udpClients;
        /// <summary>
        /// Cleaner period in milliseconds. A peer is dropped once its LastSeen is more than 30 s
        /// old, so a silent peer disappears 30 to 60 s after its last message, depending on when
        /// the next tick falls.
        /// </summary>
        private const int EventInterval = 30 * 1000;

        /// <summary>
        /// Known desktop peers keyed by Device.ID. HandleStatusChanged and the cleaner timer read
        /// and write it while holding cleanerLock.
        /// </summary>
        private readonly Dictionary<string, Device> peers;
        private readonly IPEndPoint broadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, UdpBroadcastPort);
        /// <summary>
        /// Pauses between sends. The desktop broadcaster waits 2, 4 and 8 s, then 15 s repeatedly.
        /// The mobile broadcaster sends four times, with the same pauses, and stops after the 15 s
        /// pause, about 29 s in total.
        /// </summary>
        private static readonly int[] BroadcastIntervals = new int[] { 2000, 4000, 8000, 15000 };

        private BackgroundWorker advertiseBroadcaster;
        private BackgroundWorker mobileadvertiseBroadcaster;
        private BackgroundWorker listenerWorker, mobileListenerWorker;
        private UdpClient listenerClient, mobileListenerClient;

        private bool disposed;
        /// <summary>
        /// True between StartBroadcast and StopBroadcasting. Both listeners also read it to decide
        /// whether to reply.
        /// </summary>
        private bool advertising;
        private bool listening;

        private readonly object cleanerLock = new object();
        private readonly object advertiseLock = new object();
        private readonly object mobileadvertiseLock = new object();
        private readonly object searchLock = new object();

        private readonly System.Timers.Timer cleanerTimer;
        private LocalDevice LocalDevice;

        public LANDiscovery(LocalDevice localDevice)
        {
            peers = new Dictionary<string, Device>();
            LocalDevice = localDevice;
            // The send sockets are bound to specific local addresses, so any change to the device
            // info rebuilds them. When no network or endpoint is left, every known peer is
            // reported Offline and forgotten before that.
            localDevice.DeviceInfoChanged += (sender, args) =>
            {
                if ((!NetworkManager.Instance.HasEthernetNetworkConnected && !NetworkManager.Instance.HasWirelessNetworkConnected) || localDevice.IpEndPointExs.Count() == 0)
                {
                    // No available network interface, drop all known peers
                    if (peers.Count > 0)
                    {
                        foreach (var device in peers.Values) FireStatusChanged(device, DeviceState.Offline);
                        peers.Clear();
                    }
                }
                Reset();
            };
            // Runs from construction onward, whether or not StartListen or StartBroadcast has been
            // called.
            cleanerTimer = new System.Timers.Timer(EventInterval);
            cleanerTimer.Elapsed += (sender, args) =>
            {
                var now = DateTime.Now;
                // Takes the same lock as HandleStatusChanged. Stale devices are collected first
                // and removed in a second loop, because removing entries from peers while
                // enumerating peers.Values would throw.
                Monitor.Enter(cleanerLock);
                var removedDevices = new List<Device>();
                // Example: with LastSeen at 10:00:00, a tick at 10:00:25 keeps the peer (25 s old)
                // and a tick at 10:00:55 drops it (55 s old).
                foreach (Device device in peers.Values.Where(device => (now - device.LastSeen) > new TimeSpan(0, 0, 30)))
                {
                    removedDevices.Add(device);
                    FireStatusChanged(device, DeviceState.Offline);
                }
                foreach (Device device in removedDevices.Where(device => peers.ContainsKey(device.ID)))
                {
                    peers.Remove(device.ID);
                }
                Monitor.Exit(cleanerLock);
            };
            cleanerTimer.Start();
        }

        /// <summary>
        /// Does nothing while already advertising. The sockets are created before
        /// InitializeBroadcaster because its workers enumerate _udpClients.
        /// </summary>
        public void StartBroadcast()
        {
            if (advertising) return;
            advertising = true;
            InitSendClients();

            InitializeBroadcaster();
        }

        /// <summary>
        /// Replays the mobile broadcaster's four-send burst once it has finished. It does nothing
        /// before StartBroadcast or while a burst is still running.
        /// </summary>
        public void RestartMobileBroadcast()
        {
            if (mobileadvertiseBroadcaster != null && !mobileadvertiseBroadcaster.IsBusy)
            {
                mobileadvertiseBroadcaster.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Cancels both broadcasters; each stops after its current sleep. Then one Offline message
        /// is sent from each send socket to port 55255, so listening peers can drop this device at
        /// once instead of waiting for the timeout. A send failure skips the remaining sockets and
        /// is ignored, and the sockets stay open.
        /// </summary>
        public void StopBroadcasting()
        {
            if (!advertising) return;
            advertising = false;
            advertiseBroadcaster.CancelAsync();
            mobileadvertiseBroadcaster.CancelAsync();
            try
            {
                foreach (var udpClient in _udpClients)
                {
                    if (udpClient.Client.LocalEndPoint is IPEndPoint endpoint)
                    {
                        // IPAddress is rewritten per socket, so each message carries the address
                        // of the interface it leaves from.
                        LocalDevice.IPAddress = endpoint.Address.ToString();
                    }
                    LocalDevice.State = DeviceState.Offline;
                    var localDevMsg = new BroadcastMessage(LocalDevice, false);
                    var data = Encoding.UTF8.GetBytes(Convertor.ToJson(localDevMsg));
                    udpClient.Send(data, data.Length, broadcastEndpoint);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts two workers, one per port, and each creates and binds its own socket on its
        /// worker thread. Does nothing while already listening.
        /// </summary>
        public void StartListen()
        {
            if (listening) return;
            listening = true;
            listenerWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            listenerWorker.DoWork += (sender, args) =>
            {
                var worker = sender as BackgroundWorker;
                if (worker == null) return;
                // ReuseAddress lets this wildcard bind share port 55255 with the send clients that
                // are bound to the same port on specific addresses.
                listenerClient = new UdpClient {ExclusiveAddressUse = false};
                listenerClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                listenerClient.Client.Bind(new IPEndPoint(IPAddress.Any, UdpBroadcastPort));

                var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // Receive blocks, so cancellation alone cannot end the wait. StopListening also
                // closes the socket, which makes Receive throw; the catch logs it and the loop
                // condition then sees the pending cancellation.
                while (!worker.CancellationPending)
                {
                    try
                    {
                        var receivedData = listenerClient.Receive(ref remoteEndPoint);
                        // Packets are ignored while the local device has no endpoint. Packets
                        // whose sender address matches any local address are this device's own
                        // broadcasts and are skipped too.
                        if (LocalDevice.IpEndPointExs.Count() == 0) continue;
                        if (LocalDevice.IpEndPointExs.Any(endpoint => endpoint.IpEndPoint.Address.Equals(remoteEndPoint.Address))) continue;
                        // Forces the port to 55255, so both the recorded peer and the reply use
                        // the discovery port whatever source port the packet came from.
                        remoteEndPoint.Port = UdpBroadcastPort;
                        var broadcast = Convertor.FromJson<BroadcastMessage>(Encoding.UTF8.GetString(receivedData));
                        if (broadcast == null || broadcast.MsgType != MessageType.Broadcast) continue;
                        var peer = Device.FromMessage(broadcast, remoteEndPoint);
                        // While advertising, every valid broadcast gets a unicast answer, so the
                        // sender learns of this device without waiting for this device's next
                        // broadcast.
                        if (advertising)
                        {
                            var reply = new BroadcastMessage(LocalDevice, true);
                            receivedData = Encoding.UTF8.GetBytes(Convertor.ToJson(reply));
                            listenerClient.Send(receivedData, receivedData.Length, remoteEndPoint);
                        }
                        if (broadcast.State == DeviceState.Online)
                        {
                            // Online messages from mobile devices, or carrying this device's own
                            // ID, are not tracked. Offline messages go to HandleStatusChanged
                            // whatever their type.
                            if (peer.Type == DeviceType.Mobile || peer.ID.Equals(LocalDevice.ID)) continue;
                            HandleStatusChanged(peer, DeviceState.Online);
                        }
                        else
                        {
                            HandleStatusChanged(peer, DeviceState.Offline);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "AdvertiseListener: Caught unexpected exception.");
                    }
                }
            };
            listenerWorker.RunWorkerAsync();


            // Handles the mobile channel. Unlike the 55255 listener, it only replies, keeps the
            // sender's real source port, and never touches peers.
            mobileListenerWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            mobileListenerWorker.DoWork += (sender, args) =>
            {
                var worker = sender as BackgroundWorker;
                if (worker == null) return;
                mobileListenerClient = new UdpClient { ExclusiveAddressUse = false };
                mobileListenerClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                mobileListenerClient.Client.Bind(new IPEndPoint(IPAddress.Any, MobileUdpBroadcastPort));

                var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                while (!worker.CancellationPending)
                {
                    try
                    {
                        var receivedData = mobileListenerClient.Receive(ref remoteEndPoint);
                        if (LocalDevice.IpEndPointExs.Count() == 0) continue;
                        if (LocalDevice.IpEndPointExs.Any(endpoint => endpoint.IpEndPoint.Address.Equals(remoteEndPoint.Address))) continue;
                        
                        var broadcast = Convertor.FromJson<BroadcastMessage>(Encoding.UTF8.GetString(receivedData));
                        if (broadcast == null || broadcast.MsgType != MessageType.Broadcast) continue;
                        var peer = Device.FromMessage(broadcast, remoteEndPoint);
                        if (advertising)
                        {
                            broadcast = new BroadcastMessage(LocalDevice, true);
                            receivedData = Encoding.UTF8.GetBytes(Convertor.ToJson(broadcast));
                            mobileListenerClient.Send(receivedData, receivedData.Length, remoteEndPoint);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "AdvertiseListener: Caught unexpected exception.");
                    }
                }
            };
            mobileListenerWorker.RunWorkerAsync();
        }

        public void StopListening()
        {
            if (!listening) return;
            listening = false;
            // Cancellation is requested before the socket is closed, so the exception Close causes
            // in Receive ends the loop rather than starting another wait.
            listenerWorker.CancelAsync();
            listenerClient.Close();
            mobileListenerWorker.CancelAsync();
            mobileListenerClient.Close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }
        /// <summary>
        /// While advertising, stops the running broadcasters and clears the flag so StartBroadcast
        /// rebuilds the send clients and starts fresh broadcasters.
        /// </summary>
        public void Reset()
        {
            if (!advertising) return;
            advertiseBroadcaster.CancelAsync();
            mobileadvertiseBroadcaster.CancelAsync();
            // The flag must be cleared first, or StartBroadcast's guard would return without
            // rebuilding anything.
            advertising = false;
            StartBroadcast();
        }

        #region IDiscovery Implementation
        /// <summary>
        /// Raised when an ID is first seen Online, when a known peer announces Offline, when the
        /// cleaner drops a stale peer, and when loss of network drops all peers. Each call runs on
        /// the thread that caused it.
        /// </summary>
        public event Action<Device, DeviceState> DeviceStatusChanged;

        /// <summary>
        /// Closes only the send sockets. The listener sockets are closed by StopListening.
        /// </summary>
        public void CleanUp()
        {
            if (_udpClients != null)
            {
                _udpClients.ForEach(c => c.Close());
            }
        }

        private void FireStatusChanged(Device device, DeviceState status)
        {
            // With no subscribers, or a null device, this does nothing.
            if (device != null && DeviceStatusChanged != null) DeviceStatusChanged(device, status);
        }

        private void HandleStatusChanged(Device device, DeviceState status)
        {
            // Serialises updates with the cleaner's sweep. The finally releases the lock even on
            // the early return for an invalid device.
            Monitor.Enter(cleanerLock);
            try
            {
                if (!Device.IsValidDevice(device))
                {
                    return;
                }

                switch (status)
                {
                    case DeviceState.Online:
                        // The first Online message for an ID adds the peer and fires Online. Later
                        // ones copy the new fields into the stored instance and refresh LastSeen
                        // without firing, and that refresh is what keeps the peer from being
                        // swept.
                        if (!peers.ContainsKey(device.ID))
                        {
                            peers.Add(device.ID, device);
                            FireStatusChanged(device, DeviceState.Online);
                        }
                        else
                        {
                            peers[device.ID].AssignBy(device);
                            peers[device.ID].LastSeen = DateTime.Now;
                        }
                        break;

                    case DeviceState.Offline:
                        // An Offline message for an unknown ID is ignored, so repeated Offline
                        // messages fire only once.
                        if (peers.ContainsKey(device.ID))
                        {
                            Device tmp = peers[device.ID];
                            FireStatusChanged(tmp, DeviceState.Offline);
                            peers.Remove(tmp.ID);
                        }
                        break;
                }
            }
            finally
            {
                Monitor.Exit(cleanerLock);
            }
        }
        #endregion

        private void InitializeBroadcaster()
        {
            advertiseBroadcaster = new BackgroundWorker { WorkerSupportsCancellation = true };
            advertiseBroadcaster.DoWork += (sender, args) =>
            {
                var worker = sender as BackgroundWorker;
                if (worker == null) return;
                var count = 0;
                while (!worker.CancellationPending)
                {
                    // If any send throws, the remaining sockets are skipped for that round, and
                    // the loop continues after the pause.
                    try
                    {
                        Monitor.Enter(advertiseLock);
                        foreach (var udpClient in _udpClients)
                        {
                            if (udpClient.Client.LocalEndPoint is IPEndPoint endpoint)
                            {
                                LocalDevice.IPAddress = endpoint.Address.ToString();
                            }
                            LocalDevice.State = DeviceState.Online;
                            var localDevMsg = new BroadcastMessage(LocalDevice, false);
                            var data = Encoding.UTF8.GetBytes(Convertor.ToJson(localDevMsg));
                            udpClient.Send(data, data.Length, broadcastEndpoint);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Monitor.Exit(advertiseLock);
                    }
                    // count goes 0, 1, 2, 3 and then stays at 3, giving pauses of 2, 4, 8, 15, 15,
                    // … s. Cancellation is noticed only after the current sleep.
                    Thread.Sleep(BroadcastIntervals[count]);
                    count++;
                    count = count >= BroadcastIntervals.Length ? BroadcastIntervals.Length - 1 : count;
                }
            };
            advertiseBroadcaster.RunWorkerAsync();

            mobileadvertiseBroadcaster = new BackgroundWorker { WorkerSupportsCancellation = true };
            mobileadvertiseBroadcaster.DoWork += (sender, args) =>
            {
                var worker = sender as BackgroundWorker;
                if (worker == null) return;
                var count = 0;
                while (!worker.CancellationPending)
                {
                    try
                    {
                        Monitor.Enter(mobileadvertiseLock);
                        foreach (var udpClient in _udpClients)
                        {
                            if (udpClient.Client.LocalEndPoint is IPEndPoint endpoint)
                            {
                                LocalDevice.IPAddress = endpoint.Address.ToString();
                            }
                            LocalDevice.State = DeviceState.Online;
                            var localDevMsg = new BroadcastMessage(LocalDevice, false);
                            var data = Encoding.UTF8.GetBytes(Convertor.ToJson(localDevMsg));
                            // Sent from the same 55255-bound sockets, but addressed to the mobile
                            // port 55256.
                            udpClient.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, MobileUdpBroadcastPort));
                        }
                        
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Monitor.Exit(mobileadvertiseLock);
                    }
                    Thread.Sleep(BroadcastIntervals[count]);
                    // After the fourth send and its 15 s pause, count reaches 4 and the worker
                    // ends. RestartMobileBroadcast can run it again.
                    if (++count >= BroadcastIntervals.Length) break;
                }
            };
            mobileadvertiseBroadcaster.RunWorkerAsync();
        }

        /// <summary>
        /// Closes the previous sockets first, which frees their port bindings for the new ones. It
        /// then creates one broadcast-enabled socket per local endpoint, bound to that address on
        /// port 55255. An endpoint whose setup throws is skipped, so the list can be shorter than
        /// IpEndPointExs, or empty.
        /// </summary>
        private void InitSendClients()
        {
            var eps = LocalDevice.IpEndPointExs;
            _udpClients?.ForEach(c => c.Close());
            _udpClients = new List<UdpClient>();
            foreach (var endpoint in eps)
            {
                try
                {
                    var udpClient = new UdpClient();
                    // Needed because the wildcard listener already holds port 55255.
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    udpClient.Client.Bind(new IPEndPoint(endpoint.IpEndPoint.Address, UdpBroadcastPort));

                    _udpClients.Add(udpClient);
                }
                catch
                {
                }
            }
        }
    }
}
