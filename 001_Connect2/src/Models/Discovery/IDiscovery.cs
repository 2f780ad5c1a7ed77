using System;
using System.Net.Sockets;

using Connect2.Models.Core;

namespace Connect2.Models.Discovery
{
    public interface IDiscovery
    {
        /// <summary>
        /// Broadcasting and listening are started and stopped separately.
        /// </summary>
        void StartBroadcast();
        void StopBroadcasting();
        void StartListen();
        void StopListening();

        event Action<Device, DeviceState> DeviceStatusChanged;

        void CleanUp();
    }
}
