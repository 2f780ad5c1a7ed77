/*
 * A single process-wide instance reports which network adapters exist and whether any has a usable
 * IPv4 address, and starts or stops a Wi-Fi hotspot on a background thread. On Windows 10 the
 * hotspot goes through a hosted network manager picked once in the static constructor: the
 * netsh-based one if it reports the function available, otherwise one created by reflection from a
 * separate assembly. On other systems it signals the connect2hotspot service to start by writing
 * an event under a start GUID, waits for the service to run, and then drives it through a
 * named-pipe WCF proxy. The background start stores its outcome in IsHotspotStarted, which
 * StopHostedNetwork and NetworkManagerStatus read later. The static hotspotServiceStarted flag
 * decides whether stopping talks to the service at all.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using Connect2.Foundation.Extension;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;
using ManagedWiFi;
using NLog;

namespace Connect2.Models.Network
{
    /// <summary>
    /// The constructor is private, so the only instance is the one built by the static field
    /// initializer and exposed through Instance.
    /// </summary>
    public class NetworkManager : IDisposable
    {
        /// <summary>
        /// Static field initializers run in textual order, so the logger exists before the instance
        /// below is constructed.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced on every read of IsHostNetworkServiceRunning, which first disposes the previous
        /// controller.
        /// </summary>
        private ServiceController hostNetworkServiceController;
        /// <summary>Instance of <see cref="NetworkManager"/>.</summary>
        private static NetworkManager instance = new NetworkManager();
        /// <summary>
        /// Shared with Address by InitializeClient, which builds every proxy from this pair, so a
        /// changed pipe address or security mode affects every later proxy.
        /// </summary>
        private static readonly Binding Binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
        private static readonly EndpointAddress Address = new EndpointAddress("net.pipe://localhost/Connect2/Service/HostedNetworkService");
        /// <summary>
        /// Set to true only after StartServiceSync sees the service reach Running within the wait;
        /// nothing in this class sets it back to false.
        /// </summary>
        private static bool hotspotServiceStarted = false;

        /// <summary>
        /// Built lazily through ServiceProxy and rebuilt by InitializeClient whenever its channel
        /// faults.
        /// </summary>
        private static HostedNetworkProxy hostedNetworkProxy;

        internal const double ScanTimeout = 15000.0; // 15s

        public const int Timeout = 1;

        /// <summary>ERROR_TIMEOUT: the service did not run within the wait.</summary>
        private const uint ErrorTimeout = 1460;

        /// <summary>Object for lock.</summary>
        private static readonly object L = new object();

        // For hotspot without service in Win10
        private static HostedNetworkManagerBase hostedNetworkManager = null;
        /// <summary>
        /// Runs after the field initializers, including the one that already built the instance, so
        /// the constructor must not rely on hostedNetworkManager. Every failure is swallowed and
        /// leaves hostedNetworkManager null, which makes StartHotspotWithoutSrv return false and
        /// StopHotspotWithoutSrv do nothing.
        /// </summary>
        static NetworkManager()
        {
            try
            {
                var netshManager = new NetshHostedNetworkManager();
                if (netshManager.IsHostedNetworkFunctionAvailable)
                {
                    // The netsh manager is kept only when it reports the hosted network function
                    // as available.
                    hostedNetworkManager = netshManager;
                }
                else
                {
                    try
                    {
                        // The unused netsh manager is disposed before the fallback, and any error
                        // is ignored so the fallback still runs.
                        netshManager?.Dispose();
                    }
                    catch { }

                    var dll = "Connect2.Softap";
                    try
                    {
                        // If the assembly can't be loaded or the type is missing, Load or
                        // CreateInstance throws and the catch below leaves the field null. The as
                        // cast also yields null when the created object doesn't derive from
                        // HostedNetworkManagerBase.
                        var assembly = Assembly.Load(dll);
                        var type = assembly?.GetType("Connect2.Softap.HostedNetworkManager");
                        var obj = Activator.CreateInstance(type);
                        hostedNetworkManager = obj as HostedNetworkManagerBase;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each access creates the proxy on demand. After a fault, InitializeClient has already
        /// replaced the field, so callers always get the latest proxy.
        /// </summary>
        private static HostedNetworkProxy ServiceProxy
        {
            get
            {
                if (hostedNetworkProxy == null)
                {
                    InitializeClient();
                }

                return hostedNetworkProxy;
            }
        }

        /// <summary>
        /// Start Hosted network service synchronously.
        /// </summary>
        /// <param name="maxWaitTime">max time, in milliseconds, to wait for the service to run.</param>
        /// <returns>If the service was started successfully, returns true, otherwise false.</returns>
        private static unsafe bool StartServiceSync(double maxWaitTime)
        {
            Logger.Info($"begin to {nameof(StartServiceSync)}");
            var services = ServiceController.GetServices();
            // The service name is compared case-insensitively. Even when the service is not
            // installed, reading ServiceProxy here creates the proxy just to mark it disabled.
            if (!services.Any(s => s.ServiceName.Equals("connect2hotspot", StringComparison.OrdinalIgnoreCase)))
            {
                ServiceProxy.IsEnabled = false;
                Logger.Warn("Not installed service");
                return false;
            }

            ServiceProxy.IsEnabled = true;

            using (var sc = new ServiceController("connect2hotspot"))
            {
                // An already running service returns true early without setting
                // hotspotServiceStarted, so the flag keeps whatever value it had.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                // Receives the registration handle from EventRegister and stays 0 if registration
                // fails.
                long h = 0;
                uint result;
                result = NativeMethods.EventRegister(
                    ref HostedNetworkConstants.ServiceStartGuid,
                    null,
                    null,
                    ref h);

                // The start event carries a default descriptor and no user data; only its provider
                // GUID identifies it.
                if (result == NativeMethods.ErrorSuccess)
                {
                    NativeMethods.EventDescriptor startEventDescriptor = new NativeMethods.EventDescriptor();
                    result = NativeMethods.EventWrite(h, ref startEventDescriptor, 0, null);
                    // wait until service is started, at most maxWaitTime. StopHostedNetwork talks
                    // to the service only when this flag is true.
                    try
                    {
                        // Blocks this thread for up to maxWaitTime milliseconds; for example, 5000
                        // waits at most five seconds. On timeout WaitForStatus throws, and the
                        // catch turns the result into ErrorTimeout so the method returns false.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(maxWaitTime));
                        hotspotServiceStarted = true;
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        result = ErrorTimeout;
                    }
                }

                // Unregistering runs on every path, including when registration failed and h is
                // still 0.
                NativeMethods.EventUnregister(h);

                Logger.Info($"{nameof(StartServiceSync)} result: {(result == NativeMethods.ErrorSuccess ? "true" : "false")}");
                // The result is true only when registration and EventWrite both succeeded and the
                // wait did not time out. If EventWrite failed but the service still started, the
                // write's error code remains and the method returns false even though
                // hotspotServiceStarted is now true.
                return result == NativeMethods.ErrorSuccess;
            }
        }

        /// <summary>
        /// Aborts any existing proxy, then builds a new one. The Faulted handler calls this method
        /// again, so each fault replaces the faulted proxy with a new one that carries its own
        /// handler.
        /// </summary>
        private static void InitializeClient()
        {
            if (hostedNetworkProxy != null)
            {
                hostedNetworkProxy.Abort();
            }

            hostedNetworkProxy = new HostedNetworkProxy(Binding, Address);

            hostedNetworkProxy.InnerChannel.Faulted += (sender, args) =>
            {
                InitializeClient();
            };
        }

        /// <summary>
        /// Gets instance of <see cref="NetworkManager"/>.
        /// </summary>
        public static NetworkManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Stays null if the WlanClient constructor throws; the WlanClient getter then tries again
        /// on every read.
        /// </summary>
        private WlanClient wlanHandle;

        /// <summary>
        /// Wlan API handle.
        /// </summary>
        private WlanClient WlanClient
        {
            get
            {
                if (wlanHandle == null)
                {
                    try
                    {
                        wlanHandle = new WlanClient();
                    }
                    catch { }
                }

                return wlanHandle;
            }
        }

        /// <summary>
        /// Indicates whether host runs hardware.
        /// </summary>
        public bool HasWirelessAdapter
        {
            get
            {
                // True only when the WLAN client could be created and lists at least one
                // interface.
                return WlanClient != null && WlanClient.Interfaces.Length > 0;
            }
        }

        public bool WirelessAdapterAvailable
        {
            get
            {
                if (HasWirelessAdapter)
                {
                    // An interface counts only if it is 802.11, its description doesn't contain
                    // bluetooth, and both hardware and software radio states of its first PHY are
                    // On. For example, a card whose hardware radio is On but whose software radio
                    // is Off is not counted.
                    return 0 < WlanClient.Interfaces.Count(item =>
                    {
                        return
                            item.NetworkInterface != null
                            && !item.NetworkInterface.Description.ToLowerInvariant().Contains("bluetooth")
                            && item.NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                            && item.RadioState.numberofItems > 0
                            &&  item.RadioState.PhyRadioState[0].dot11HardwareRadioState == ManagedWiFi.Wlan.Dot11RadioState.On
                            && item.RadioState.PhyRadioState[0].dot11SoftwareRadioState == ManagedWiFi.Wlan.Dot11RadioState.On;
                    });
                }
                else return false;
            }
        }

        /// <summary>
        /// Indicates whether host runs hardware.
        /// </summary>
        public bool HasEthernetAdapter
        {
            get
            {
                // Requires an Up Ethernet interface whose lowercased description contains none of
                // bluetooth, vmware or cisco. Link state alone decides; no address is checked.
                return NetworkInterface.GetAllNetworkInterfaces().Count(item =>
                {
                    return item.OperationalStatus == OperationalStatus.Up
                        && !item.Description.ToLowerInvariant().Contains("bluetooth")
                        && !item.Description.ToLowerInvariant().Contains("vmware")
                        && !item.Description.ToLowerInvariant().Contains("cisco")
                        && item.NetworkInterfaceType == NetworkInterfaceType.Ethernet;
                }) > 0;
            }
        }

        /// <summary>
        /// Indicates whether host is connected with a wireless network. (Ip address is aquired)
        /// </summary>
        public bool HasWirelessNetworkConnected
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces().Where(item =>
                {
                    return item.OperationalStatus == OperationalStatus.Up
                        && !item.Description.ToLowerInvariant().Contains("bluetooth")
                        && !item.Description.ToLowerInvariant().Contains("vmware")
                        && !item.Description.ToLowerInvariant().Contains("cisco")
                        && item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                }).Select(adapter =>
                {
                    return adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(a =>
                    {
                        return a.Address.AddressFamily == AddressFamily.InterNetwork;
                    });
                }).Where(item =>
                {
                    // The null-conditional handles adapters whose FirstOrDefault found no IPv4
                    // address.
                    return item?.Address != null && !item.Address.ToString().StartsWith("169");
                }).Select(item =>
                {
                    return item.Address;
                }).Any();
            }
        }

        /// <summary>
        /// Indicates whether host is connected with a ethernet. (Ip address is aquired)
        /// </summary>
        public bool HasEthernetNetworkConnected
        {
            get
            {
                // Same filter as the wireless check, but for Ethernet interfaces, so an Up adapter
                // holding only a 169-prefixed address still reports false.
                return NetworkInterface.GetAllNetworkInterfaces().Where(item =>
                {
                    return item.OperationalStatus == OperationalStatus.Up
                           && !item.Description.ToLowerInvariant().Contains("bluetooth")
                           && !item.Description.ToLowerInvariant().Contains("vmware")
                           && !item.Description.ToLowerInvariant().Contains("cisco")
                           && item.NetworkInterfaceType == NetworkInterfaceType.Ethernet;
                }).Select(adapter =>
                {
                    return adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(a =>
                    {
                        return a.Address.AddressFamily == AddressFamily.InterNetwork;
                    });
                }).Where(item =>
                {
                    return item?.Address != null && !item.Address.ToString().StartsWith("169");
                }).Select(item =>
                {
                    return item.Address;
                }).Any();
            }
        }

        /// <summary>
        /// Indicates whether the host network is started.
        /// </summary>
        public bool? IsHotspotStarted { get; set; }

        /// <summary>
        /// Holds only the last value computed; the getter recomputes it on every read.
        /// </summary>
        private NetworkManagerStatus _NetworkManagerStatus;

        /// <summary>
        /// Return the status of current connection
        /// </summary>
        public NetworkManagerStatus NetworkManagerStatus
        {
            // Checks run in order: any addressed connection gives HasConnection; otherwise no
            // usable wireless adapter gives NoAdapter. The inner condition is always true at that
            // point because HasEthernetNetworkConnected has already been false. Only then does the
            // hotspot state decide: true gives SoftAPSuccess, and false or null (a start still
            // running) gives SoftAPFailed. Each call enumerates adapters several times.
            get
            {
                if (HasEthernetNetworkConnected || HasWirelessNetworkConnected)
                {
                    _NetworkManagerStatus = NetworkManagerStatus.HasConnection;
                    return _NetworkManagerStatus;
                }
                if (!WirelessAdapterAvailable)
                {
                    if (!(HasEthernetAdapter && HasEthernetNetworkConnected))
                    {
                        _NetworkManagerStatus = NetworkManagerStatus.NoAdapter;
                        return _NetworkManagerStatus;
                    }
                }
                if (!IsHotspotStarted.HasValue)
                {
                    _NetworkManagerStatus = NetworkManagerStatus.SoftAPFailed;
                }
                else if (IsHotspotStarted.Value == true)
                {
                    _NetworkManagerStatus = NetworkManagerStatus.SoftAPSuccess;
                }
                else
                {
                    _NetworkManagerStatus = NetworkManagerStatus.SoftAPFailed;
                }
                return _NetworkManagerStatus;
            }
        }


        /// <summary>
        /// Get the wlan interface.
        /// </summary>
        public WlanClient.WlanInterface WirelessAdapter
        {
            get
            {
                // Only the first WLAN interface is used, even when several exist.
                return !HasWirelessAdapter ? null : WlanClient.Interfaces[0];
            }
        }

        /// <summary>
        /// Subscribes only when a wireless adapter exists at construction time. Notifications from
        /// the ACM source are forwarded with their code cast to the ACM enum; other sources are
        /// ignored.
        /// </summary>
        private NetworkManager()
        {
            if (HasWirelessAdapter && WirelessAdapter != null)
            {
                WirelessAdapter.WlanConnectionNotification += (data, notifyData) =>
                {
                    string profileName = notifyData.profileName;
                    switch (data.notificationSource)
                    {
                        case ManagedWiFi.Wlan.WlanNotificationSource.ACM:
                            HandleACMNotification(profileName, (ManagedWiFi.Wlan.WlanNotificationCodeAcm)data.notificationCode);
                            break;
                    }
                };
            }
        }

        /// <summary>
        /// Stop Hosted network service.
        /// </summary>
        /// <returns>If the service was stopped successfully, returns true, otherwise false.</returns>
        public unsafe bool StopService()
        {
            // Signals the service to stop by writing an event under the stop GUID. It does not
            // wait for the service to stop, and returns true when registration and write both
            // succeed.
            Logger.Info($"begin to {nameof(StopService)}");

            long h = 0;
            uint result = NativeMethods.EventRegister(
                ref HostedNetworkConstants.ServiceStopGuid,
                null,
                null,
                ref h);

            if (result == NativeMethods.ErrorSuccess)
            {
                NativeMethods.EventDescriptor stopEventDescriptor = new NativeMethods.EventDescriptor();

                result = NativeMethods.EventWrite(h, ref stopEventDescriptor, 0, null);
            }

            // Unregisters on every path, even when h is still 0 after a failed registration.
            NativeMethods.EventUnregister(h);

            Logger.Info($"{nameof(StopService)} result: {(result == NativeMethods.ErrorSuccess ? "true" : "false")}");
            return result == NativeMethods.ErrorSuccess;
        }

        /// <summary>
        /// The only assignment in this class sets it to null after a stop through the service.
        /// </summary>
        public string HostedNetworkName { get; private set; }

        /// <summary>
        /// Each read disposes the previous controller and queries a new one. Any exception, such as
        /// asking for the status of a service that isn't installed, yields false.
        /// </summary>
        private bool IsHostNetworkServiceRunning
        {
            get
            {
                try
                {
                    hostNetworkServiceController?.Dispose();
                    hostNetworkServiceController = new ServiceController("connect2hotspot");
                    return hostNetworkServiceController.Status == ServiceControllerStatus.Running;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Start host network.
        /// </summary>
        /// <param name="ssid">the hosted network ssid.</param>
        /// <param name="pwd">the hosted network password.</param>
        /// <param name="maxWaitTime">max wait time to try to start service.</param>
        internal void StartHostedNetwork(string ssid, string pwd, double maxWaitTime)
        {
            // Returns immediately. IsHotspotStarted keeps its previous value, null before any
            // start, until the work item finishes, so readers such as NetworkManagerStatus may see
            // the old state meanwhile.
            ThreadPool.QueueUserWorkItem(status =>
            {
                // Only win10 support no service in softAP
                if (OperatingSystemExtension.IsWindows10(Environment.OSVersion))
                {
                    // On Windows 10 the service and proxy are never touched, so
                    // hotspotServiceStarted stays false on this path.
                    IsHotspotStarted = StartHotspotWithoutSrv(ssid, pwd);
                    return;
                }

                try
                {
                    // Ensure the hotspot service is installed and started
                    StartServiceSync(maxWaitTime);

                    IsHotspotStarted = StartHotspot(ssid, pwd);
                }
                catch (Exception ex)
                {
                    // An exception on this pool thread would end the process.
                    Logger.Error(ex, "StartHostedNetwork: Caught unexpected exception");
                    IsHotspotStarted = false;
                }
            });
        }



        /// <summary>
        /// Starts windows hotspot through the hosted network service.
        /// </summary>
        /// <param name="ssid">the hosted network ssid.</param>
        /// <param name="passphrase">the hosted network password.</param>
        /// <returns>Whether the hotspot was started.</returns>
        private bool StartHotspot(string ssid, string passphrase)
        {
            // Stops any hotspot this class started earlier, but only when IsHotspotStarted is
            // true, before the name and key are changed.
            StopHostedNetwork();

            // The name and key must be set before StartHostedNetwork, so that the start uses them.
            ServiceProxy.SetHostedNetworkName(ssid);
            ServiceProxy.SetHostedNetworkKey(passphrase);
            bool ret = ServiceProxy.StartHostedNetwork();
            int winErrorCode = Marshal.GetLastWin32Error();

            // Copies the result into HostedNetworkHelper so that it reflects this start attempt as
            // well as the return value.
            HostedNetworkHelper.IsHostedNetworkStarted = ret;

            return ret;
        }


        // Win10 hotspot without service  
        private bool StartHotspotWithoutSrv(string ssid, string passphrase)
        {
            // When no manager could be created, every call is skipped and the ?? makes the method
            // return false.
            hostedNetworkManager?.StopHostedNetwork();
            hostedNetworkManager?.SetHostedNetworkName(ssid);
            hostedNetworkManager?.SetHostedNetworkKey(passphrase);
            return hostedNetworkManager?.StartHostedNetwork() ?? false;
        }

        // Win10 hotspot without service  
        private bool StopHotspotWithoutSrv()
        {
            // Returns false both when the manager is null and when its stop reports failure.
            return hostedNetworkManager?.StopHostedNetwork() ?? false;
        }

        /// <summary>
        /// Gets hosted network password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Stops current network.
        /// </summary>
        public void StopHostedNetwork()
        {
            // Only do stop when start it.
            if (IsHotspotStarted == true)
            {
                // Only win10 support no service in softAP
                if (OperatingSystemExtension.IsWindows10(Environment.OSVersion))
                {
                    StopHotspotWithoutSrv();
                    return;
                }

                // Talks to the service only if this process saw it start and the service reports
                // the hosted network as Active. A service that was already running before
                // StartServiceSync is never asked to stop here.
                if (hotspotServiceStarted && ServiceProxy.GetHostedNetworkStatus() == NativeMethods.WlanHostedNetworkState.Active)
                {
                    ServiceProxy.StopHostedNetwork();
                    HostedNetworkName = null;
                }
            }
        }

        /// <summary>
        /// Raised for every ACM notification from the first wireless interface, with the profile
        /// name and raw code.
        /// </summary>
        public event Action<string, ManagedWiFi.Wlan.WlanNotificationCodeAcm> NetworkConnectionStatusChanged;

        private void HandleACMNotification(string ssid, ManagedWiFi.Wlan.WlanNotificationCodeAcm code)
        {
            // All listed codes only break, so every code, listed or not, reaches the invoke below.
            switch (code)
            {
                case ManagedWiFi.Wlan.WlanNotificationCodeAcm.ConnectionStart:
                case ManagedWiFi.Wlan.WlanNotificationCodeAcm.ConnectionComplete:
                case ManagedWiFi.Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail:
                case ManagedWiFi.Wlan.WlanNotificationCodeAcm.Disconnecting:
                    break;
            }

            this.NetworkConnectionStatusChanged?.Invoke(ssid, code);
        }

        /// <summary>
        /// Stops the hotspot first, then writes the service stop event even if the service was
        /// never started by this class.
        /// </summary>
        public void Dispose()
        {
            StopHostedNetwork();
            StopService();
        }

        /// <summary>
        ///   Will be true if this network is secure to connect to - 
        ///   either through adhoc or infrastructure mode
        ///   Will be true under the following conditions:
        ///   Host machine is not using wifi
        ///   Host machine is using wifi with security enabled
        /// </summary>
        public bool IsSecurityConnection
        {
            get
            {
                try
                {
                    // && binds tighter than ||, so this is true when there is no wireless adapter,
                    // and otherwise depends on the current connection's security flag. Any
                    // exception while reading the current connection makes the result true.
                    return !HasWirelessAdapter || WirelessAdapter != null && WirelessAdapter.CurrentConnection.wlanSecurityAttributes.securityEnabled;
                }
                catch (Exception)
                {
                    // Generic error
                    return true;
                }
            }
        }
    }
}
