/*
 * Declares broadcast and listen start/stop calls, a cleanup call, and an event that reports a
 * Device with its new DeviceState.
 */
using System;
using System.Net.Sockets;

using Connect2.Models.Core;

namespace Connect2.Models.Discovery
{
    public interface IDiscovery
    {
        void StartBroadcast();
        void RestartMobileBroadcast();
        void StopBroadcasting();
        void StartListen();
        void StopListening();

        event Action<Device, DeviceState> DeviceStatusChanged;

        void CleanUp();
    }
}
