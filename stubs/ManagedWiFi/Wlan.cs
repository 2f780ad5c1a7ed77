// Stands in for ManagedWiFi's Wlan types (the Native Wifi API structures and enums); see WlanClient.cs.
namespace ManagedWiFi
{
    /// <summary>
    /// The Native Wifi API types that NetworkManager reads, with the API's values.
    /// </summary>
    public static class Wlan
    {
        public enum Dot11RadioState : uint
        {
            On = 1,
            Off = 2
        }

        public enum WlanNotificationSource : uint
        {
            ACM = 0x08
        }

        public enum WlanNotificationCodeAcm
        {
            ConnectionStart = 9,
            ConnectionComplete = 10,
            ConnectionAttemptFail = 11,
            Disconnecting = 20
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;
        }

        public struct WlanConnectionNotificationData
        {
            public string profileName;
        }

        public struct WlanPhyRadioState
        {
            public Dot11RadioState dot11SoftwareRadioState;
            public Dot11RadioState dot11HardwareRadioState;
        }

        public struct WlanRadioState
        {
            public int numberofItems;
            public WlanPhyRadioState[] PhyRadioState;
        }

        public struct WlanSecurityAttributes
        {
            public bool securityEnabled;
        }

        public struct WlanConnectionAttributes
        {
            public WlanSecurityAttributes wlanSecurityAttributes;
        }
    }
}
