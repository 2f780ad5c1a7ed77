/*
 * Represents the machine this program runs on, reading its identity, name, OS type and app version
 * from the shared Configuration instead of from messages. Storage sizes are measured live for the
 * drive holding the configured default folder, and usable IPv4 network interfaces are enumerated
 * on demand. DeviceInfoChanged is raised whenever the configured user info or any network address
 * changes, so listeners can react.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Connect2.Models.Network;
using Connect2.Util;
using GalaSoft.MvvmLight.Ioc;
using NLog;
using System.IO;

namespace Connect2.Models.Core
{
    public class LocalDevice : Device
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Configuration config;

        /// <summary>
        /// Finds the ready drive whose root equals driveName and returns its free bytes; for
        /// example a DefaultDir of D:\Downloads gives root D:\, which matches drive D:\. No match
        /// or any exception gives 0.
        /// </summary>
        static long GetAvaliableFreeSpace(string driveName)
        {
            try
            {
                foreach(var drive in DriveInfo.GetDrives())
                {
                    // IsReady skips drives such as empty removable or optical drives, whose size
                    // properties would throw.
                    if (drive.IsReady&&Path.GetPathRoot(drive.Name)==driveName)
                    {
                        return drive.TotalFreeSpace;
                    }
                }
            }
            catch (Exception)
            {

            }
            return 0;
        }

        /// <summary>
        /// Same lookup as the free-space method but returns the drive's total size.
        /// </summary>
        static long GetTotalSpace(string driveName)
        {
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady&&Path.GetPathRoot(drive.Name) == driveName)
                    {
                        return drive.TotalSize;
                    }
                }
            }
            catch (Exception)
            {
               
            }
            return 0;
        }

        /// <summary>
        /// PreferredConstructor tells MvvmLight's SimpleIoc which constructor to use when resolving
        /// this type.
        /// </summary>
        [PreferredConstructor]
        public LocalDevice(Configuration config)
        {
            // A new token is generated per instance, formatted as 32 hex digits without hyphens.
            RunToken = Guid.NewGuid().ToString("N");
            

            this.config = config;
            // Both handlers raise DeviceInfoChanged with null event args; the static NetworkChange
            // subscription keeps this instance referenced for the life of the process.
            this.config.UserInfoChanged +=
                (sender, args) =>
                    DeviceInfoChanged?.Invoke(this, null);

            NetworkChange.NetworkAddressChanged +=
                (sender, args) =>
                DeviceInfoChanged?.Invoke(this, null);
        }

        /// <summary>
        /// These overrides only replace getters: assigning through the base setters stores a value
        /// that reads never return.
        /// </summary>
        public override string ID
        {
            get
            {
                return config.ID;
            }
        }

        public override string UserName
        {
            get { return config.Name; }
        }

        /// <summary>
        /// Measured on every read, so each access enumerates the drives again.
        /// </summary>
        public override long MemoryAvailableSize
        {
            get
            {
                return GetAvaliableFreeSpace(Path.GetPathRoot(config.DefaultDir));

            }
        }

        public override long MemoryTotalSize
        {
            get
            {
                return GetTotalSpace(Path.GetPathRoot(config.DefaultDir));
            }
        }

        public IEnumerable<EndPointEx> IpEndPointExs
        {
            get
            {
                var ifacesEx = new List<EndPointEx>();

                try
                {
                    // Only interfaces that are up and are wired Ethernet or Wi-Fi are considered.
                    var ifaces = NetworkInterface.GetAllNetworkInterfaces().Where(i =>
                        i.OperationalStatus == OperationalStatus.Up)
                        .Where(
                            i => (i.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                  i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));

                    foreach (var networkInterface in ifaces)
                    {
                        var name = networkInterface.Description;
                        // Descriptions are compared in lower case, so adapters whose description
                        // contains any of the three listed words, in any casing, are skipped.
                        if (
                        name.ToLowerInvariant().Contains("bluetooth") ||
                        name.ToLowerInvariant().Contains("vmware") ||
                        name.ToLowerInvariant().Contains("cisco")
                        )
                        {
                            continue;
                        }

                        var ips = networkInterface.GetIPProperties();
                        IPAddress localIP = null;
                        IPAddress gateway = null;
                        IPAddress mask = null;

                        // Only the first IPv4 address of the interface and its mask are used;
                        // further addresses are ignored.
                        foreach (
                            var address in
                                ips.UnicastAddresses.Where(
                                    a =>
                                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            )
                        {
                            localIP = address.Address;
                            mask = address.IPv4Mask;
                            break;
                        }
                        // Any address whose text starts with "169" is dropped, which covers
                        // 169.254.x.x link-local addresses assigned when no DHCP server answered.
                        if (localIP == null || localIP.ToString().StartsWith("169"))
                        {
                            continue;
                        }
                        // The first gateway is taken; gateway stays null when none is configured.
                        foreach (var address in ips.GatewayAddresses)
                        {
                            gateway = address.Address;
                            break;
                        }
                        // Port 0 only carries the address here; no port is chosen.
                        var endpoint = new EndPointEx
                        {
                            Name = networkInterface.Description,
                            IsWorking = true,
                            Type = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? NetworkType.Wireless : NetworkType.Ethernet,
                            IpEndPoint = new IPEndPoint(localIP, 0),
                            Gateway = gateway,
                            Mask = mask,
                            PhysicalAddress = networkInterface.GetPhysicalAddress(),
                            DnsSuffix = ips.DnsSuffix
                        };


                        ifacesEx.Add(endpoint);
                    }

                }
                catch
                {
                }
                // Any exception ends the scan silently, returning the interfaces gathered so far,
                // sorted by descending NetworkType value into a new list per read.
                return ifacesEx.OrderByDescending(e => e.Type).ToList();
            }
        }

        public override OS OS
        {
            get { return config.HostedOS; }
        }

        public override Version OSVersion
        {
            get { return Environment.OSVersion.Version; }
        }

        public override DeviceType Type
        {
            get
            {
                return config.HostedDeviceType;
            }
        }

        public override Version AppVersion
        {
            get { return config.Version; }
        }

        public bool IsHotspotOn
        {
            get {
                // A null hotspot state is treated as off.
                return NetworkManager.Instance.IsHotspotStarted ?? false;
            }
            
        }

        public string HotspotName
        {
            get
            {
                if (!IsHotspotOn)
                {
                    return null;
                }
                // The name is CTHS_ followed by the default device name, or null while no hotspot
                // runs.
                return string.Format("{0}_{1}","CTHS", DeviceNameHelper.DeviceDefaultName);
            }
        }

        public event EventHandler DeviceInfoChanged;
    }
}
