using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using Connect2.Foundation;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;
using Connect2.Softap;
using NLog;

namespace Connect2.Service
{
    /// <summary>
    /// the provider for IHostedNetworkService
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class HostedNetworkService : IHostedNetworkService, IDisposable
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// wifi manager
        /// </summary>
        private readonly HostedNetworkManagerBase hostedNetworkManager;

        /// <summary>
        /// Any failure in the constructor is logged and swallowed so the WCF host can still open.
        /// hostedNetworkManager then stays null, and every member returns null, -1 or false, or
        /// does nothing.
        /// </summary>
        public HostedNetworkService()
        {
            try
            {
                // The current directory is set to the entry assembly's folder so the relative
                // "devcon.exe" is looked up there and not where the process started.
                var workingDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (workingDir != null)
                {
                    Environment.CurrentDirectory = workingDir;
                }

                if (File.Exists("devcon.exe"))
                {
                    // The rescan finishes before the manager is created.
                    Process.Start("devcon.exe", "rescan")?.WaitForExit();
                }

                hostedNetworkManager = new HostedNetworkManager();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HostedNetworkService: Caught unexpected exception");
            }
        }

        /// <summary>
        /// cleanup unmanaged objects if have
        /// </summary>
        public void Dispose()
        {
            hostedNetworkManager?.Dispose();
        }

        /// <summary>
        /// Gets the hosted network SSID.
        /// </summary>
        /// <returns>
        /// the SSID
        /// </returns>
        public string GetHostedNetworkName()
        {
            return hostedNetworkManager?.GetHostedNetworkName();
        }

        /// <summary>
        /// Sets the hosted network SSID.
        /// </summary>
        /// <param name="name">the SSID. Max length: 32 bytes</param>
        public void SetHostedNetworkName(string name)
        {
            // With no manager the call returns before any argument check, so even a null name is
            // ignored.
            if (hostedNetworkManager == null)
            {
                return;
            }

            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Length is counted in bytes of the system code page, not in characters. 32 ASCII
            // characters pass, but 17 two-byte characters (34 bytes) throw. An empty name also
            // throws.
            int bytes = Encoding.Default.GetBytes(name).Length;
            if (bytes == 0 || bytes > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(name));
            }

            hostedNetworkManager.SetHostedNetworkName(name);
        }

        /// <summary>
        /// Gets the hosted network key.
        /// </summary>
        /// <returns>
        /// the key
        /// </returns>
        public string GetHostedNetworkKey()
        {
            return hostedNetworkManager?.GetHostedNetworkKey();
        }

        /// <summary>
        /// Sets the hosted network key.
        /// </summary>
        /// <param name="key">the key. Max length: 63 bytes</param>
        public void SetHostedNetworkKey(string key)
        {
            if (hostedNetworkManager == null)
            {
                return;
            }

            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            int bytes = Encoding.Default.GetBytes(key).Length;
            // The key must be 8 to 63 bytes in the same encoding, so "1234567" (7 bytes) throws.
            if (bytes < 8 || bytes > 63)
            {
                throw new ArgumentOutOfRangeException(nameof(key));
            }

            hostedNetworkManager.SetHostedNetworkKey(key);
        }

        /// <summary>
        /// Gets the hosted network authentication algorithm.
        /// </summary>
        /// <returns>
        /// the authentication algorithm
        /// </returns>
        public string GetHostedNetworkAuthAlgorithm()
        {
            return hostedNetworkManager?.GetHostedNetworkAuthAlgorithm();
        }

        /// <summary>
        /// Determines whether the hosted network is on or off.
        /// </summary>
        /// <returns></returns>
        public NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            if (hostedNetworkManager == null)
            {
                // -1 is the state Unknown and marks a missing manager. A caller comparing with
                // Connected sees it as not running.
                return NativeMethods.WlanHostedNetworkState.Unknown;
            }

            return hostedNetworkManager.GetHostedNetworkStatus();
        }

        /// <summary>
        /// Start the hosted network.
        /// </summary>
        /// <returns>
        /// <c>true</c> if successfullly started, otherwise <c>false</c>.
        /// </returns>
        public bool StartHostedNetwork()
        {
            // When the hosted network is not allowed, false is returned without calling the
            // manager.
            if (hostedNetworkManager == null || !hostedNetworkManager.IsHostedNetworkAllowed)
            {
                return false;
            }

            return hostedNetworkManager.StartHostedNetwork();
        }

        /// <summary>
        /// Stop the hosted network.
        /// </summary>
        /// <returns>
        /// <c>true</c> if successfullly stopped, otherwise <c>false</c>.
        /// </returns>
        public bool StopHostedNetwork()
        {
            if (hostedNetworkManager == null || !hostedNetworkManager.IsHostedNetworkAllowed)
            {
                return false;
            }

            return hostedNetworkManager.StopHostedNetwork();
        }
        /// <summary>
        /// set wifi's ip address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="mask"></param>
        public void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
            if (hostedNetworkManager == null)
            {
                return;
            }
            // When the hosted network is not allowed, the address is not set and no error is
            // raised.
            if (hostedNetworkManager.IsHostedNetworkAllowed)
            {
                hostedNetworkManager.SetIPAddress(ipAddress, mask);
            }
        }
    }
}
