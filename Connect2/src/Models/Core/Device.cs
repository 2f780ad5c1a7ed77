/*
 * Models a peer device as an observable object whose user name, state and storage sizes raise
 * property-change notifications for bound views. Instances are built from an incoming broadcast or
 * connect message together with the sender's endpoint, refreshed in place from another instance,
 * and compared by ID. Most properties are virtual so a subclass can serve them from another
 * source.
 */
using System;
using Connect2.Models.Protocol;
using Connect2.Util;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using NLog;
using System.Net;

namespace Connect2.Models.Core
{
    public class Device : ObservableObject
    {
        private DeviceState _State;
        private string _UserName;
        private long _MemoryTotalSize;
        private long _MemoryAvailableSize;

        public Device()
        {
            // Creation time is recorded as local time, so a freshly parsed device counts as just
            // seen.
            LastSeen = DateTime.Now;
        }

        public virtual string UserName
        {
            get { return _UserName; }
            // MvvmLight's Set stores the value and raises PropertyChanged only when it differs
            // from the current one.
            set { Set(() => UserName, ref this._UserName, value); }
        }

        public virtual DeviceState State
        {
            get { return _State; }
            set { Set(() => State, ref this._State, value); }
        }

        /// <summary>
        /// The remaining properties are plain auto-properties and raise no change notification.
        /// </summary>
        public virtual string ID { get; set; }
        public virtual OS OS { get; set; }
        public virtual Version OSVersion { get; set; }
        public virtual DeviceType Type { get; set; }
        public virtual string IPAddress { get; set; }
        public virtual Version AppVersion { get; set; }
        public IPEndPoint CurrentRemote { get; set; }

        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Copies descriptive fields from another instance of the same device; ID, RunToken,
        /// CurrentRemote, LastSeen and the memory sizes are left unchanged.
        /// </summary>
        public void AssignBy(Device device)
        {
            UserName = device.UserName;
            OS = device.OS;
            Type = device.Type;
            OSVersion = device.OSVersion;
            IPAddress = device.IPAddress;
            State = device.State;
            AppVersion = device.AppVersion;
        }

        /// <summary>
        /// The address comes from the packet's remote endpoint rather than the message. A missing
        /// AppVersion becomes version 0.0, while a malformed one makes the Version constructor
        /// throw.
        /// </summary>
        internal static Device FromMessage(BroadcastMessage message, IPEndPoint remote)
        {
            return new Device
            {
                ID = message.ID,
                UserName = message.Name,
                OS = message.OS,
                Type = message.Type,
                OSVersion = message.OSVersion,
                IPAddress = remote.Address.ToString(),
                CurrentRemote = remote,
                State = message.State,
                AppVersion = message.AppVersion != null ? new Version(message.AppVersion) : new Version()
            };
        }
        /// <summary>
        /// Same mapping as the broadcast overload, and additionally carries the RunToken.
        /// </summary>
        internal static Device FromMessage(ConnectMessage message, IPEndPoint remote)
        {
            return new Device
            {
                ID = message.ID,
                UserName = message.Name,
                OS = message.OS,
                Type = message.Type,
                OSVersion = message.OSVersion,
                IPAddress = remote.Address.ToString(),
                CurrentRemote=remote,
                State = message.State,
                AppVersion = message.AppVersion != null ? new Version(message.AppVersion) : new Version(),
                RunToken = message.RunToken
            };
        }

        /// <summary>
        /// Compares IDs with ordinal string equality; both arguments must be non-null.
        /// </summary>
        public static bool IsSameDevice(Device device1, Device device2)
        {
            return device1.ID == device2.ID;
        }

        public static bool IsValidDevice(Device device)
        {
            // The null-conditional operator makes a null device count as invalid instead of
            // throwing.
            return !string.IsNullOrEmpty(device?.UserName) && !string.IsNullOrEmpty(device.ID);
        }

        public string RunToken { get; set; }

        public virtual long MemoryTotalSize
        {
            get { return _MemoryTotalSize; }
            set { Set(()=>MemoryTotalSize, ref _MemoryTotalSize, value); }
        }

        public virtual long MemoryAvailableSize
        {
            get { return _MemoryAvailableSize; }
            set { Set(()=>MemoryAvailableSize, ref _MemoryAvailableSize, value); }
        }
    }
}
