/*
 * Connect message describing a device: name, state, OS and version, device type, IP address, app
 * version, run token and storage sizes. The device constructor copies these from a Device, while
 * the parameterless constructor lets Json.NET fill the properties on receipt.
 */
using Connect2.Models.Core;
using Newtonsoft.Json;
using System;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ConnectMessage : Message
    {
        /// <summary>
        /// Used when deserializing; the values are then set through the public setters.
        /// </summary>
        [JsonConstructor]
        internal ConnectMessage() : base(MessageType.Connect)
        {

        }

        /// <summary>
        ///     Device Instance
        /// </summary>
        /// <param name="device"></param>
        public ConnectMessage(Device device) : base(MessageType.Connect)
        {
            // Model, BluetoothMac and Random are not taken from the device and stay null unless
            // set afterwards.
            ID = device.ID;
            Name = device.UserName;
            State = device.State;
            OS = device.OS;
            OSVersion = device.OSVersion;
            Type = device.Type;
            IPAddress = device.IPAddress;
            // Stored as the Version's text; for example Version 2.1.0 becomes "2.1.0".
            AppVersion = device.AppVersion.ToString();
            RunToken = device.RunToken;
            // Memory sizes map to AvailableSize and TotalSize, sent as "availableSize" and
            // "totalSize".
            AvailableSize = device.MemoryAvailableSize;
            TotalSize = device.MemoryTotalSize;
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("state")]
        public DeviceState State { get; set; }
        [JsonProperty("os")]
        public OS OS { get; set; }
        [JsonProperty("osver")]
        public Version OSVersion { get; set; }
        [JsonProperty("model")]
        public string Model { get; set; }
        [JsonProperty("devicetype")]
        public DeviceType Type { get; set; }

        [JsonProperty("btmac")]
        public string BluetoothMac { get; set; }

        [JsonProperty("ip")]
        public string IPAddress { get; set; }

        [JsonProperty("random")]
        public string Random { get; set; }

        [JsonProperty("appver")]
        public string AppVersion { get; set; }

        [JsonProperty("runToken")]
        public string RunToken { get; set; }

        [JsonProperty("totalSize")]
        public long TotalSize { get; set; }

        [JsonProperty("availableSize")]
        public long AvailableSize { get; set; }
    }
}
