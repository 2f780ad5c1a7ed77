// Stands in for ManagedWiFi (WlanClient and the WLAN notification types), the managed wrapper of
// the Windows Native Wifi API (wlanapi.dll), which exists on Windows only. It holds just the members
// Connect2's NetworkManager calls. Its interfaces are this machine's Wi-Fi interfaces
// (NetworkInterfaceType.Wireless80211); the radio state comes from their rfkill switches and the
// current connection from wpa_supplicant (wpa_cli).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace ManagedWiFi
{
    /// <summary>
    /// The machine's WLAN client: one <see cref="WlanInterface"/> per Wi-Fi interface.
    /// </summary>
    public class WlanClient
    {
        public WlanClient()
        {
            Interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(item => new WlanInterface(item))
                .ToArray();
        }

        public WlanInterface[] Interfaces { get; private set; }

        /// <summary>
        /// One Wi-Fi interface.
        /// </summary>
        public class WlanInterface
        {
            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

            /// <summary>
            /// Raised when the interface connects or disconnects.
            /// </summary>
            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            private OperationalStatus lastStatus;

            internal WlanInterface(NetworkInterface networkInterface)
            {
                NetworkInterface = networkInterface;
                lastStatus = networkInterface.OperationalStatus;
                NetworkChange.NetworkAddressChanged += (sender, args) => OnAddressChanged();
            }

            public NetworkInterface NetworkInterface { get; private set; }

            /// <summary>
            /// One entry per rfkill switch of the interface's radio; "1" in hard or soft means blocked.
            /// </summary>
            public Wlan.WlanRadioState RadioState
            {
                get
                {
                    var phy = Path.Combine("/sys/class/net", NetworkInterface.Id, "phy80211");
                    var states = Directory.Exists(phy)
                        ? Directory.GetDirectories(phy, "rfkill*").Select(dir => new Wlan.WlanPhyRadioState
                        {
                            dot11HardwareRadioState = ReadRadioState(dir, "hard"),
                            dot11SoftwareRadioState = ReadRadioState(dir, "soft")
                        }).ToArray()
                        : new Wlan.WlanPhyRadioState[0];
                    return new Wlan.WlanRadioState { numberofItems = states.Length, PhyRadioState = states };
                }
            }

            /// <summary>
            /// The current connection. As on Windows, an interface with no connection throws.
            /// </summary>
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    var status = ReadStatus();
                    if (status.Field("wpa_state") != "COMPLETED")
                    {
                        throw new InvalidOperationException("The interface is not connected.");
                    }

                    var attributes = new Wlan.WlanConnectionAttributes();
                    attributes.wlanSecurityAttributes.securityEnabled = status.Field("key_mgmt") != "NONE";
                    return attributes;
                }
            }

            private static Wlan.Dot11RadioState ReadRadioState(string dir, string name)
            {
                return File.ReadAllText(Path.Combine(dir, name)).Trim() == "0" ? Wlan.Dot11RadioState.On : Wlan.Dot11RadioState.Off;
            }

            /// <summary>
            /// wpa_supplicant's "key=value" status lines of this interface.
            /// </summary>
            private string[] ReadStatus()
            {
                var info = new ProcessStartInfo("wpa_cli", "-i " + NetworkInterface.Id + " status")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(info))
                {
                    var lines = process.StandardOutput.ReadToEnd().Split('\n');
                    process.WaitForExit();
                    return lines;
                }
            }

            private void OnAddressChanged()
            {
                var status = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Id == NetworkInterface.Id)?.OperationalStatus ?? OperationalStatus.NotPresent;
                if ((status == OperationalStatus.Up) == (lastStatus == OperationalStatus.Up))
                {
                    return;
                }

                lastStatus = status;
                var code = status == OperationalStatus.Up ? Wlan.WlanNotificationCodeAcm.ConnectionComplete : Wlan.WlanNotificationCodeAcm.Disconnecting;
                string profileName = null;
                try
                {
                    profileName = ReadStatus().Field("ssid");
                }
                catch
                {
                }

                WlanConnectionNotification?.Invoke(
                    new Wlan.WlanNotificationData { notificationSource = Wlan.WlanNotificationSource.ACM, notificationCode = (int)code },
                    new Wlan.WlanConnectionNotificationData { profileName = profileName });
            }
        }
    }

    internal static class StatusExtensions
    {
        /// <summary>
        /// The value of the "name=value" line, or null.
        /// </summary>
        public static string Field(this string[] lines, string name)
        {
            return lines.Where(line => line.StartsWith(name + "=")).Select(line => line.Substring(name.Length + 1).Trim()).FirstOrDefault();
        }
    }
}
