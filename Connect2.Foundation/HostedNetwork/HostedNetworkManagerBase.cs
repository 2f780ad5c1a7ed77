using System;
using System.Net;
using Connect2.Foundation.Native;

namespace Connect2.Foundation.HostedNetwork
{
    /// <summary>
    /// A hotspot backend: the operations of <see cref="IHostedNetworkService"/> done on this machine.
    /// </summary>
    public abstract class HostedNetworkManagerBase : IDisposable
    {
        /// <summary>
        /// Whether this machine lets the hotspot run.
        /// </summary>
        public abstract bool IsHostedNetworkAllowed { get; protected set; }

        public abstract void Dispose();

        public abstract string GetHostedNetworkName();

        public abstract void SetHostedNetworkName(string name);

        public abstract string GetHostedNetworkKey();

        public abstract void SetHostedNetworkKey(string key);

        public abstract string GetHostedNetworkAuthAlgorithm();

        public abstract NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus();

        public abstract bool StartHostedNetwork();

        public abstract bool StopHostedNetwork();

        public abstract void SetIPAddress(IPAddress ipAddress, IPAddress mask);
    }
}
