/*
 * Manages a hosted network through one Wi-Fi Direct advertisement publisher, created in the
 * constructor with legacy access-point mode on. The name and key setters check ASCII byte counts
 * and write straight into the publisher's legacy settings, and the getters read them back. Start
 * and Stop call the publisher and then block until the StatusChanged handler records the latest
 * status, which is null on error. Their results and GetHostedNetworkStatus come from that recorded
 * status. The ssid and presharedKey fields keep the values of the last start, so that a start with
 * unchanged settings is skipped.
 */
using Norvomex.Softap;

namespace Norvomex.Softap
{
    public class HostedNetworkManager : Norvomex.Foundation.Service.HostedNetworkManagerBase
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisher publisher;
        /// <summary>
        /// Null before any status event and after any event reporting an error.
        /// </summary>
        private Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus? status;
        /// <summary>
        /// Set by the status handler and waited on with no timeout by StartHostedNetwork and
        /// StopHostedNetwork.
        /// </summary>
        private readonly System.Threading.AutoResetEvent signal;
        /// <summary>
        /// SSID and key the publisher was last started with, compared in StartHostedNetwork to
        /// decide whether to restart.
        /// </summary>
        private string ssid;
        private string presharedKey;

        public HostedNetworkManager()
        {
            signal = new System.Threading.AutoResetEvent(false);

            publisher = new Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisher();
            publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
            publisher.Advertisement.LegacySettings.IsEnabled = true;
            publisher.StatusChanged += (sender, args) =>
            {
                // A non-Success error stores null, so GetHostedNetworkStatus returns Unavailable
                // and Start and Stop return false.
                status = args.Error == Windows.Devices.WiFiDirect.WiFiDirectError.Success ? (Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus?)args.Status : null;
                signal.Set();
            };
        }

        public override void Dispose()
        {
            // The bool result of stopping is discarded.
            StopHostedNetwork();
        }

        /// <summary>
        /// Always reports true, and the setter discards any value.
        /// </summary>
        public override bool IsHostedNetworkAllowed { get => true; protected set { } }

        public override string GetHostedNetworkName()
        {
            return publisher.Advertisement.LegacySettings.Ssid;
        }

        public override void SetHostedNetworkName(string name)
        {
            // An empty string also throws ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException(nameof(name));
            }

            Logger.Trace("SetHostedNetworkName: New value: {0}", name);
            // The limit applies to the ASCII byte count: "Lab-AP" counts 6.
            var count = System.Text.Encoding.ASCII.GetByteCount(name);
            Logger.Info("SetHostedNetworkName: The default encoding character count of {0} is {1}", name, count);
            // The check allows 32 bytes and rejects 33 and more.
            if (count > 32)
            {
                Logger.Error("SetHostedNetworkName: The length of name should be less than 32. Ignore it...");
                throw new System.ArgumentOutOfRangeException(nameof(name), "Character count should be less than 32");
            }

            publisher.Advertisement.LegacySettings.Ssid = name;
        }

        public override string GetHostedNetworkKey()
        {
            return publisher.Advertisement.LegacySettings.Passphrase.Password;
        }

        /// <summary>
        /// No null check is made here. A null key makes GetByteCount throw ArgumentNullException
        /// before any logging of the count.
        /// </summary>
        public override void SetHostedNetworkKey(string key)
        {
            Logger.Trace("SetHostedNetworkKey: New value received");
            var count = System.Text.Encoding.ASCII.GetByteCount(key);
            Logger.Info("SetHostedNetworkKey: The default encoding character count of the key is {0}", count);
            // The range is inclusive, so 8 and 63 bytes pass while 7 or 64 throw.
            if (count < 8 || count > 63)
            {
                Logger.Error("SetHostedNetworkKey: The length of key should be within 8 and 63. Ignore it...");
                throw new System.ArgumentOutOfRangeException(nameof(key), "The length of key should be within 8 and 63");
            }

            publisher.Advertisement.LegacySettings.Passphrase.Password = key;
        }

        public override string GetHostedNetworkAuthAlgorithm()
        {
            // A fixed value, whatever the publisher's settings are.
            return "WPA";
        }

        public override Norvomex.Foundation.Native.NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            // Started maps to Connected and Stopped or Aborted map to Idle. Null, or a status such
            // as Created, maps to Unavailable.
            switch (status)
            {
                case Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Started:
                    return Norvomex.Foundation.Native.NativeMethods.WlanHostedNetworkState.Connected;
                case Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Stopped:
                case Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Aborted:
                    return Norvomex.Foundation.Native.NativeMethods.WlanHostedNetworkState.Idle;
                default:
                    return Norvomex.Foundation.Native.NativeMethods.WlanHostedNetworkState.Unavailable;
            }
        }

        public override bool StartHostedNetwork()
        {
            // Reads the values currently set on the publisher, which may differ from the values it
            // was started with.
            var ssid = GetHostedNetworkName();
            var key = GetHostedNetworkKey();

            // While started, restarting is skipped only when the advertised name and key match the
            // values the running network was started with.
            if (publisher.Status == Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Started)
            {
                if (this.ssid == ssid && presharedKey == key)
                {
                    return true;
                }

                try
                {
                    // A failure to stop is ignored, and the start goes ahead without waiting for a
                    // status event from this stop.
                    publisher.Stop();
                }
                catch
                {
                }
            }

            // The fields hold what the running publisher was started with.
            this.ssid = ssid;
            // Recorded before Start, so these hold the new values even if the start fails.
            presharedKey = key;
            try
            {
                publisher.Start();
                // Blocks until the handler runs next. If Start throws, the wait is skipped and the
                // earlier recorded status decides the result.
                signal.WaitOne();
            }
            catch
            {
            }

            // True only when the latest recorded status is Started.
            return status.HasValue && status.Value == Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Started;
        }

        public override bool StopHostedNetwork()
        {
            // Returns true without a status event when already stopped or aborted. A publisher
            // still in Created goes on to call Stop.
            if (publisher.Status == Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Aborted || publisher.Status == Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Stopped)
            {
                return true;
            }

            try
            {
                publisher.Stop();
                signal.WaitOne();
            }
            catch
            {
            }

            // True only when the handler recorded Stopped after the wait.
            return status.HasValue && status.Value == Windows.Devices.WiFiDirect.WiFiDirectAdvertisementPublisherStatus.Stopped;
        }

        /// <summary>
        /// Ignores both addresses.
        /// </summary>
        public override void SetIPAddress(System.Net.IPAddress ipAddress, System.Net.IPAddress mask)
        {
        }
    }
}
