/*
 * JSON message that announces a device over UDP broadcast, copying a Device's fields into short
 * JSON names. Because of OptIn, only members marked JsonProperty are written, so MsgType stays out
 * of the JSON and ID goes out as "id".
 */
using System;
using Connect2.Models.Core;
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Message for UDP broadcast
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BroadcastMessage : Message
    {
        /// <summary>
        /// Json.NET calls this when deserializing. MsgType is not in the JSON, so it is fixed to
        /// Broadcast here.
        /// </summary>
        [JsonConstructor]
        protected BroadcastMessage()
            : base(MessageType.Broadcast)
        {
        }

        /// <summary>
        /// device must not be null. AppVersion is not filled here and stays null unless set after
        /// construction. With the default, isback is written as "back": false.
        /// </summary>
        public BroadcastMessage(Device device, bool isback = false)
            : base(MessageType.Broadcast)
        {
            ID = device.ID;
            Name = device.UserName;
            State = device.State;
            OS = device.OS;
            OSVersion = device.OSVersion;
            Type = device.Type;
            IPAddress = device.IPAddress;
            IsBack = isback;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "state")]
        public DeviceState State { get; set; }

        [JsonProperty(PropertyName = "os")]
        public OS OS { get; set; }

        [JsonProperty(PropertyName = "osver")]
        public Version OSVersion { get; set; }

        [JsonProperty(PropertyName = "type")]
        public DeviceType Type { get; set; }

        [JsonProperty(PropertyName = "ip")]
        public string IPAddress { get; set; }

        [JsonProperty(PropertyName = "back")]
        public bool IsBack { get; set; }

        /// <summary>
        /// Unlike the other properties, this one names its JSON key through the attribute's
        /// constructor argument; the effect is the same.
        /// </summary>
        [JsonProperty("appver")]
        public string AppVersion { get; set; }
    }
}
