/*
 * Runs a hosted network by driving a Wi-Fi Direct advertisement publisher as an autonomous group
 * owner with legacy settings on, so ordinary Wi-Fi clients can join with an SSID and passphrase.
 * The name and key setters check ASCII byte counts and write straight into the advertisement's
 * legacy settings. StartHostedNetwork and StopHostedNetwork block on an auto-reset event that the
 * publisher's StatusChanged handler sets. That handler also records the last status, which the
 * status query and the start and stop results read.
 */
using System;
using System.Net;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;
using NLog;
using Windows.Devices.WiFiDirect;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

namespace Connect2.Softap 
{
    public class HostedNetworkManager : HostedNetworkManagerBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly WiFiDirectAdvertisementPublisher publisher;
        /// <summary>
        /// Null before any StatusChanged event and after any event that reports an error.
        /// </summary>
        private WiFiDirectAdvertisementPublisherStatus? status;
        /// <summary>
        /// Released once per StatusChanged event; each WaitOne consumes one release.
        /// </summary>
        private readonly AutoResetEvent signal;

        /// <summary>
        /// Together with presharedKey, holds the settings the publisher was last started with.
        /// </summary>
        private string ssid;
        private string presharedKey;

        public HostedNetworkManager()
        {
            signal = new AutoResetEvent(false);

            publisher = new WiFiDirectAdvertisementPublisher();
            // Group-owner mode plus legacy settings let devices without Wi-Fi Direct join like a
            // normal access point.
            publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
            publisher.Advertisement.LegacySettings.IsEnabled = true;

            publisher.StatusChanged += (sender, args) =>
            {
                // An error clears the status, so the start and stop results report failure.
                status = args.Error == WiFiDirectError.Success ? args.Status : (WiFiDirectAdvertisementPublisherStatus?)null;
                // Wakes a caller blocked in StartHostedNetwork or StopHostedNetwork.
                signal.Set();
            };
        }

        public override void Dispose()
        {
            StopHostedNetwork();
        }

        public override bool IsHostedNetworkAllowed
        {
            get
            {
                // Always reports allowed, and the setter discards any value.
                return true;
            }
            protected set
            {
            }
        }

        public override string GetHostedNetworkName()
        {
            return publisher.Advertisement.LegacySettings.Ssid;
        }

        public override void SetHostedNetworkName(string name)
        {
            // An empty name also throws ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            Logger.Trace("SetHostedNetworkName: New value: {0}", name);
            // ASCII encodes each char as one byte, so this is the char count; "Room-12" gives 7. A
            // 32-char name is accepted and 33 is rejected.
            int count = Encoding.ASCII.GetByteCount(name);
            Logger.Info("SetHostedNetworkName: The default encoding character count of {0} is {1}", name, count);
            if (count > 32)
            {
                Logger.Error("SetHostedNetworkName: The length of name should be less than 32. Ignore it...");
                throw new ArgumentOutOfRangeException("name", "Character count should be less than 32");
            }

            // Set ssid
            publisher.Advertisement.LegacySettings.Ssid = name;

        }

        public override string GetHostedNetworkKey()
        {
            return publisher.Advertisement.LegacySettings.Passphrase.Password;
        }

        public override void SetHostedNetworkKey(string key)
        {
            Logger.Trace("SetHostedNetworkKey: New value received");
            // A null key throws ArgumentNullException here. Valid lengths are 8 to 63 inclusive,
            // so "abcdefg" (7) is rejected.
            int count = Encoding.ASCII.GetByteCount(key);
            Logger.Info("SetHostedNetworkKey: The default encoding character count of the key is {0}", count);
            if (count < 8 || count > 63)
            {
                Logger.Error("SetHostedNetworkKey: The length of key should be within 8 and 63. Ignore it...");
                throw new ArgumentOutOfRangeException("key", "The length of key should be within 8 and 63");
            }

            // A running publisher keeps its old key until StartHostedNetwork restarts it.
            publisher.Advertisement.LegacySettings.Passphrase.Password = key;
        }


        public override string GetHostedNetworkAuthAlgorithm()
        {
            return "WPA";
        }

        public override NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            // A null status, or one not handled below such as Created, yields Unknown.
            if (status != null)
            {
                switch (status.Value)
                {
                    case WiFiDirectAdvertisementPublisherStatus.Started:
                        return NativeMethods.WlanHostedNetworkState.Active;
                    case WiFiDirectAdvertisementPublisherStatus.Stopped:
                    case WiFiDirectAdvertisementPublisherStatus.Aborted:
                        return NativeMethods.WlanHostedNetworkState.Idle;
                }
            }
            return NativeMethods.WlanHostedNetworkState.Unknown;
        }

        public override bool StartHostedNetwork()
        {
            // These are compared with the recorded ssid and presharedKey to decide whether a
            // restart is needed.
            string name = GetHostedNetworkName();
            string key = GetHostedNetworkKey();

            // To check whether the name,key is changed or not
            
            if (publisher.Status == WiFiDirectAdvertisementPublisherStatus.Started)
            {
                // The settings are unchanged, so the running publisher is kept and no restart
                // happens.
                if (ssid == name && presharedKey == key)
                {
                    return true;
                }

                try
                {
                    // Stop it and restart it with new settings
                    publisher.Stop();
                }
                catch
                {
                }
            }

            // ssid and presharedKey hold what the running publisher was started with.
            ssid = name;
            presharedKey = key;
            try
            {
                // Exceptions are swallowed, so the result depends only on the status recorded by
                // the handler.
                publisher.Start();
                signal.WaitOne();
            }
            catch
            {
            }
            // True only when the last recorded status is Started.
            return (status != null && status.Value == WiFiDirectAdvertisementPublisherStatus.Started);
        }

        public override bool StopHostedNetwork()
        {
            // Nothing to stop, so it returns without waiting. A publisher in the Created state
            // still goes through Stop.
            if (publisher.Status == WiFiDirectAdvertisementPublisherStatus.Stopped || publisher.Status == WiFiDirectAdvertisementPublisherStatus.Aborted)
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
            // True only when the event reported Stopped; Aborted counts as failure here.
            return (status != null && status.Value == WiFiDirectAdvertisementPublisherStatus.Stopped);
        }

        /// <summary>
        /// No-op; addressing is not configured by this class.
        /// </summary>
        public override void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
        }
    }
}
