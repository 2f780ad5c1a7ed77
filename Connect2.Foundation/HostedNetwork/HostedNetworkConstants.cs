using System;

namespace Connect2.Foundation.HostedNetwork
{
    /// <summary>
    /// The ETW provider IDs under which the app writes the events that start and stop the
    /// connect2hotspot service. They are fields, not readonly, because the ETW calls take them by ref.
    /// </summary>
    public static class HostedNetworkConstants
    {
        public static Guid ServiceStartGuid = new Guid("827f899d-f2f6-4d12-b00c-a4c7497be46d");

        public static Guid ServiceStopGuid = new Guid("3ca23faf-35a8-4b9e-9911-7da4143b8258");
    }
}
