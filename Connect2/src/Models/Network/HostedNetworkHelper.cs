/*
 * Static client for a local service, reached over a named pipe, that reads and changes the hosted
 * network's name, key and authentication algorithm, sets its IP address, and starts or stops it.
 * Every call goes through ServiceProxy, which creates the proxy on first use. The Faulted handler
 * replaces the proxy whenever its channel faults, so later calls go to a fresh one.
 * IsHostedNetworkStarted is a local flag kept by Start and Stop, not a value read from the
 * service.
 */
using System.Net;
using System.ServiceModel;

namespace Connect2.Models.Network
{
    /// <summary>
    /// HostedNetworkHelper.
    /// </summary>
    public static class HostedNetworkHelper
    {
        /// <summary>
        /// One binding and address are shared by every proxy InitializeClient builds, so a rebuilt
        /// proxy reaches the same pipe endpoint.
        /// </summary>
        static readonly System.ServiceModel.Channels.Binding Binding
                    = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);

        static readonly EndpointAddress Address
                    = new EndpointAddress("net.pipe://localhost/Connect2/Service/HostedNetworkService");

        /// <summary>
        /// Null until ServiceProxy is first read, and replaced each time the channel faults.
        /// </summary>
        static HostedNetworkProxy proxy;
        static HostedNetworkProxy ServiceProxy
        {
            get
            {
                if (proxy == null)
                {
                    InitializeClient();
                }
                return proxy;
            }
        }

        /// <summary>
        /// The old proxy is aborted rather than closed, because a faulted channel cannot close
        /// gracefully.
        /// </summary>
        static void InitializeClient()
        {
            if (proxy != null)
            {
                proxy.Abort();
            }
            proxy = new HostedNetworkProxy(Binding, Address) { IsEnabled = true };
            // Each new proxy gets its own handler, so recovery repeats after every fault, not just
            // the first.
            proxy.InnerChannel.Faulted += (sender, args) => InitializeClient();
        }

        public static bool IsHostedNetworkAvailable { get; set; }

        public static string HostedNetworkSSID
        {
            get { return ServiceProxy.GetHostedNetworkName(); }
            set { ServiceProxy.SetHostedNetworkName(value); }
        }

        public static string HostedNetworkPresharedKey
        {
            get { return ServiceProxy.GetHostedNetworkKey(); }
            set { ServiceProxy.SetHostedNetworkKey(value); }
        }

        public static string HostedNetworkAuthentication
        {
            get { return ServiceProxy.GetHostedNetworkAuthAlgorithm(); }

        }

        public static bool IsHostedNetworkStarted
        {
            get;   //try to set value by calling "StartHostedNetwork" and "StopHostedNetwork" functions
            set;
        }

        public static void StartHostedNetwork()
        {
            // The flag takes the service's answer, so a refused or failed start leaves it false.
            IsHostedNetworkStarted = ServiceProxy.StartHostedNetwork();
        }

        /// <summary>
        /// If the service call throws, the flag below is never reached and keeps its old value.
        /// </summary>
        public static void StopHostedNetwork()
        {
            ServiceProxy.StopHostedNetwork();
            IsHostedNetworkStarted = false;
        }

        /// <summary>
        /// Restart the SoftAP using Stop and Start function
        /// </summary>
        public static void RestartHostedNetwork()
        {
            // Stop runs first, so the flag briefly reads false before Start sets it from the
            // service's answer.
            StopHostedNetwork();
            StartHostedNetwork();
        }

        public static void SetIPAddress(IPAddress ip, IPAddress mask)
        {
            ServiceProxy.SetIPAddress(ip, mask);
        }

        /// <summary>
        /// If the graceful close throws, Abort tears the channel down instead. With no proxy yet,
        /// ServiceProxy creates one just to close it.
        /// </summary>
        public static void Close()
        {
            try
            {
                ServiceProxy.Close();
            }
            catch
            {
                ServiceProxy.Abort();
            }
        }
    }
}
