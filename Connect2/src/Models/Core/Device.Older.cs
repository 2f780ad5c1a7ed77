/*
 * Models the devices that take part in sharing: plain Device records built from broadcast or
 * connect messages, and a LocalDevice whose identity is read live from the app configuration and
 * the machine's network adapters. Only UserName and State raise property-change notifications; the
 * other properties are plain storage. AssignBy and IsSameDevice let callers refresh a known device
 * in place, matching on ID. LocalDevice raises DeviceInfoChanged whenever the configuration's user
 * info or any network address changes, so listeners can re-read its properties and endpoint list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Connect2.Foundation.Util;
using Connect2.Models.Protocol;
using GalaSoft.MvvmLight;

namespace Connect2.Models.Core
{
    public enum DeviceState
    {
        Offline,
        Online
    }

    /// <summary>
    /// Flags enum with single-bit values (1 and 2), so a value can hold both Desktop and Mobile at
    /// once.
    /// </summary>
    [Flags]
    public enum DeviceType
    {
        Desktop = 0x01,
        Mobile = 0x02
    }

    /// <summary>
    /// The base setters of UserName and State go through ObservableObject.Set, which raises
    /// PropertyChanged only when the value actually changes.
    /// </summary>
    public class Device : ObservableObject
    {
        private string _UserName;

        private DeviceState _State;

        /// <summary>
        /// Used by the FromMessage factories; only this constructor stamps LastSeen with the
        /// current local time.
        /// </summary>
        public Device()
        {           
            this.LastSeen = DateTime.Now;          
        }

        /// <summary>
        /// Each argument except os and type is checked through Conditions before any property is
        /// assigned, so a failing check leaves nothing half-set.
        /// </summary>
        public Device(string id, string userName, OS os, Version version, string model, DeviceType type)
        {
            Conditions.CheckString(id);
            Conditions.CheckString(userName);
            Conditions.CheckNotNull(version);
            Conditions.CheckString(model);
           
            this.ID = id;
            this.UserName = userName;
            this.OS = os;
            this.OSVersion = version;
            this.Type = type;
        }

        public virtual string UserName
        {
            get { return this._UserName; }

            set { this.Set<string>("UserName", ref this._UserName, value); }
        }

        public virtual DeviceState State
        {
            get { return this._State; }

            set { this.Set<DeviceState>("State", ref this._State, value); }
        }

        public virtual string ID { get; set; }

        public virtual OS OS { get; set; }

        public virtual Version OSVersion { get; set; }

        public virtual DeviceType Type { get; set; }

        public virtual string IPAddress { get; set; }

        public IPEndPoint CurrentRemote { get; set; }       

        public DateTime LastSeen { get; set; }      

        /// <summary>
        /// Copies every descriptive field from the given device but keeps this instance's ID,
        /// CurrentRemote and LastSeen. A null device throws NullReferenceException on the first
        /// line. On a LocalDevice, the assigned values for UserName, OS, Type and OSVersion are
        /// stored in the base, but reading them still returns the overridden values.
        /// </summary>
        public void AssignBy(Device device)
        {
            this.UserName = device.UserName;
            this.OS = device.OS;
            this.Type = device.Type;
            this.OSVersion = device.OSVersion;
            this.IPAddress = device.IPAddress;
            this.State = device.State;
        }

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
                State = message.State
            };
        }

        /// <summary>
        /// Builds the device the same way as the broadcast overload, here from a ConnectMessage.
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
                CurrentRemote = remote,               
                State = message.State
            };
        }

        /// <summary>
        /// Compares only the ID strings with ordinal equality; either argument being null throws.
        /// </summary>
        public static bool IsSameDevice(Device device1, Device device2)
        {
            return device1.ID == device2.ID;
        }

        /// <summary>
        /// A device counts as valid only when it is non-null and both UserName and ID are
        /// non-empty.
        /// </summary>
        public static bool IsValidDevice(Device device)
        {
            return device != null && !String.IsNullOrEmpty(device.UserName) && !String.IsNullOrEmpty(device.ID);
        }
    }

    /// <summary>
    /// Each handler in the constructor captures this instance. The NetworkAddressChanged
    /// subscription is on a static event, so it keeps the instance reachable for the life of the
    /// process.
    /// </summary>
    public class LocalDevice : Device
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private Connect2.Util.Configuration Config;

        public event EventHandler DeviceInfoChanged;

        [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
        public LocalDevice(Connect2.Util.Configuration config)
        {
            this.Config = config;
                       
            // Both handlers pass null as the event arguments; subscribers must not rely on them.
            Config.UserInfoChanged += (sender, args) =>
                {
                    DeviceInfoChanged?.Invoke(this, null);
                };

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (sender, args) =>
                {
                    DeviceInfoChanged?.Invoke(this, null);
                };
        }

        /// <summary>
        /// Only the getter is overridden, so a set still writes the inherited backing value, but
        /// reads always return Config.ID.
        /// </summary>
        public override string ID
        {
            get
            {
                return Config.ID;
            }
        }

        public override string UserName
        {
            get
            {
                return Config.Name;
            }
        }

        /// <summary>
        /// The list is rebuilt on every read. Adapters must be up and be Ethernet or Wi-Fi, and any
        /// whose description contains "bluetooth", "vmware" or "cisco" (case-insensitive) are
        /// dropped.
        /// </summary>
        public IEnumerable<EndPointEx> IpEndPointExs
        {
            get
            {
                var endpoints = new List<EndPointEx>();

                try
                {
                    var adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && (i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211));

                    foreach (var adapter in adapters)
                    {
                        var desc = adapter.Description;

                        if (desc.ToLowerInvariant().Contains("bluetooth") || desc.ToLowerInvariant().Contains("vmware") || desc.ToLowerInvariant().Contains("cisco"))
                            continue;

                        var properties = adapter.GetIPProperties();

                        System.Net.IPAddress ipAddress = null;
                        System.Net.IPAddress gatewayAddress = null;
                        System.Net.IPAddress ipMask = null;

                        // Takes the first IPv4 unicast address and its mask; an adapter with no
                        // IPv4 address is skipped below.
                        foreach (var ipa in properties.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                        {
                            ipAddress = ipa.Address;
                            ipMask = ipa.IPv4Mask;
                            break;
                        }

                        // Addresses whose text begins with "169" are excluded along with missing
                        // ones.
                        if (ipAddress == null || ipAddress.ToString().StartsWith("169"))
                            continue;

                        // Only the first listed gateway is used; gatewayAddress stays null when
                        // there is none.
                        foreach (var gwi in properties.GatewayAddresses)
                        {
                            gatewayAddress = gwi.Address;
                            break;
                        }

                        EndPointEx epe = new EndPointEx
                        {
                            Name = adapter.Description,
                            IsWorking = true,
                            Type = (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) ? NetworkType.WLAN : NetworkType.LAN,
                            IpEndPoint = new System.Net.IPEndPoint(ipAddress, 0),
                            Gateway = gatewayAddress,
                            Mask = ipMask,
                            PhysicalAddress = adapter.GetPhysicalAddress(),
                            DnsSuffix = properties.DnsSuffix
                        };

                        endpoints.Add(epe);
                    }
                }
                catch { }

                // Sorted by the numeric value of NetworkType, highest first, and materialised so
                // callers can enumerate it repeatedly.
                return endpoints.OrderByDescending(e => e.Type).ToList();
            }
        }
       
        public override OS OS
        {
            get
            {
                return this.Config.HostedOS;
            }
        }

        /// <summary>
        /// Always reports the running process's OS version, ignoring any stored value.
        /// </summary>
        public override Version OSVersion
        {
            get
            {
                return Environment.OSVersion.Version;
            }
        }

        public override DeviceType Type
        {
            get
            {
                return Config.HostedDeviceType;
            }
        }
       
        /// <summary>
        /// A null IsHotspotStarted from the network manager is reported as off.
        /// </summary>
        public bool IsHotspotOn
        {
            get
            {
                if (Network.NetworkManager.Instance.IsHotspotStarted != null)
                {
                    return (bool)Network.NetworkManager.Instance.IsHotspotStarted;
                }
                return false;
            }
        }

        /// <summary>
        /// Null while the hotspot is off; otherwise "CTHS_" followed by the configured name, for
        /// example "Desk" gives "CTHS_Desk".
        /// </summary>
        public string HotspotName
        {
            get
            {
                if (!IsHotspotOn)
                    return null;

                string hs_name = string.Format("CTHS_{0}", UserName);

                return hs_name;
            }
        }
       
    }
}
