using System.Net;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;

namespace Connect2.Models.Network
{
    /// <summary>
    /// Windows 10 hotspot without the service: drives "netsh wlan ... hostednetwork" through
    /// <see cref="NetshWlanManager"/>.
    /// </summary>
    public class NetshHostedNetworkManager : HostedNetworkManagerBase
    {
        private string name;
        private string key;
        private NativeMethods.WlanHostedNetworkState state = NativeMethods.WlanHostedNetworkState.Unknown;

        /// <summary>
        /// Whether netsh reports that the wireless driver supports the hosted network.
        /// </summary>
        public bool IsHostedNetworkFunctionAvailable
        {
            get
            {
                IsHostedNetworkAllowed = NetshWlanManager.IsHostedNetworkSupported();
                return IsHostedNetworkAllowed;
            }
        }

        public override bool IsHostedNetworkAllowed { get; protected set; }

        /// <summary>
        /// netsh holds no handle: nothing to release, and a running hotspot is left as it is.
        /// </summary>
        public override void Dispose()
        {
        }

        public override string GetHostedNetworkName()
        {
            return name;
        }

        public override void SetHostedNetworkName(string name)
        {
            if (NetshWlanManager.SetHotspotName(name) == 0)
            {
                this.name = name;
            }
        }

        public override string GetHostedNetworkKey()
        {
            return key;
        }

        public override void SetHostedNetworkKey(string key)
        {
            if (NetshWlanManager.SetHotspotKey(key) == 0)
            {
                this.key = key;
            }
        }

        /// <summary>
        /// A netsh hosted network always uses WPA2-Personal.
        /// </summary>
        public override string GetHostedNetworkAuthAlgorithm()
        {
            return "WPA2-Personal";
        }

        public override NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            return state;
        }

        public override bool StartHostedNetwork()
        {
            if (NetshWlanManager.Start() != 0)
            {
                return false;
            }

            state = NativeMethods.WlanHostedNetworkState.Active;
            return true;
        }

        public override bool StopHostedNetwork()
        {
            if (NetshWlanManager.Stop() != 0)
            {
                return false;
            }

            state = NativeMethods.WlanHostedNetworkState.Idle;
            return true;
        }

        /// <summary>
        /// netsh has no command for the hosted network's address: Windows assigns it.
        /// </summary>
        public override void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
        }
    }
}
