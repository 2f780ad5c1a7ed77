using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Timers;
using Connect2.Foundation.Helper;
using Connect2.Foundation.Native;

namespace Connect2.Models.Network.HostNetwork
{
    /// <summary>
    /// A helper class to configure IP address.
    /// </summary>
    public static class IPHelper
    {
        /// <summary>
        /// Sets a static IPv4 address and mask through WMI on the IP-enabled adapter with this MAC.
        /// Nothing changes unless exactly one adapter matches, so zero or duplicate matches are
        /// ignored.
        /// </summary>
        public static void EnableStatic(byte[] macAddress, IPAddress ipAddress, IPAddress mask)
        {
            using (var entity = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                // WMI reports MACAddress as colon-separated upper-case hex, such as
                // "0A:1B:2C:3D:4E:5F", and the query compares the whole string.
                var macString = StringHelper.ByteArrayToHexString(macAddress, ":").ToUpperInvariant();

                var query = new SelectQuery(
                    "Win32_NetworkAdapterConfiguration",
                    string.Format("IPEnabled = TRUE and MACAddress = \"{0}\"", macString));

                using (var searcher = new ManagementObjectSearcher(query))
                {
                    using (var moc = searcher.Get())
                    {
                        if (moc.Count != 1)
                        {
                            return;
                        }

                        // The parameters come from the class object and are passed to the matched
                        // instance. EnableStatic takes arrays, so the address and mask are
                        // one-element arrays.
                        ManagementBaseObject po = entity.GetMethodParameters("EnableStatic");

                        po["IPAddress"] = new string[] { ipAddress.ToString() };
                        po["SubnetMask"] = new string[] { mask.ToString() };

                        foreach (ManagementObject item in moc.Cast<ManagementObject>())
                        {
                            item.InvokeMethod("EnableStatic", po, null);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extentions for some types.
    /// </summary>
    public static class Extentions
    {
        /// <summary>
        /// Restart timer.
        /// </summary>
        public static void ReStart(this Timer t)
        {
            // Stop then Start makes the timer wait a full Interval again from now.
            t.Stop();
            t.Start();
        }

        /// <summary>
        /// Gets instance of <see cref="TVal"/> by key.
        /// </summary>
        public static TVal GetByID<TKey, TVal>(this System.Collections.Generic.Dictionary<TKey, TVal> dic, TKey key) where TVal : class
        {
            // A null key and a missing key both give null, as does a stored null value.
            if (key == null)
            {
                return null;
            }

            if (!dic.ContainsKey(key))
            {
                return null;
            }

            return dic[key];
        }

        /// <summary>
        /// Gets the length of directory.
        /// </summary>
        public static long GetLength(this System.IO.DirectoryInfo dir)
        {
            // Sums file sizes through all subfolders recursively. A null or missing directory
            // gives 0, and errors from GetFiles or GetDirectories propagate.
            long result = 0;
            if (dir != null && dir.Exists)
            {
                var subFolders = dir.GetDirectories();

                var filesArray = dir.GetFiles();
                foreach (var file in filesArray)
                {
                    result += file.Length;
                }

                foreach (var subFolder in subFolders)
                {
                    result += subFolder.GetLength();
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Used to indicate the DeviceConnected event of HostedNetwork.
    /// </summary>
    public class DeviceConnectedEventArgs : EventArgs
    {
        /// <summary>Constructor function of CustomEventArgs.</summary>
        /// <param name="macAddress">The mac address of connect device.</param>
        /// <param name="authenticated">Whether the device is authenticated.</param>
        public DeviceConnectedEventArgs(byte[] macAddress, bool authenticated)
        {
            // The caller's array is stored without a copy, so later changes to it show through
            // PhysicalAddress.
            PhysicalAddress = macAddress;
            IsAuthenticated = authenticated;
        }

        /// <summary>Gets the mac address of connect device.</summary>
        public byte[] PhysicalAddress { get; private set; }

        /// <summary>Gets a value indicating whether the device is authenticated.</summary>
        public bool IsAuthenticated { get; private set; }
    }

    /// <summary>
    /// Used to indicate the DeviceDisconnected event of HostedNetwork.
    /// </summary>
    public class DeviceDisconnectedEventArgs : EventArgs
    {
        /// <summary>Constructor function of CustomEventArgs.</summary>
        /// <param name="macAddress">The mac address of connect device.</param>
        public DeviceDisconnectedEventArgs(byte[] macAddress)
        {
            // Unlike DeviceConnectedEventArgs, the bytes are wrapped in a PhysicalAddress here.
            PhysicalAddress = new System.Net.NetworkInformation.PhysicalAddress(macAddress);
        }

        /// <summary>Gets the mac address of connect device.</summary>
        public System.Net.NetworkInformation.PhysicalAddress PhysicalAddress { get; private set; }
    }

    /// <summary>
    /// A class to wrap a wlan handle.
    /// </summary>
    [System.Security.Permissions.SecurityPermission(
        System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
    [System.Security.Permissions.SecurityPermission(
        System.Security.Permissions.SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public sealed class WlanHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>Instance constructor.</summary>
        public WlanHandle()
            : base(true)
        {
        }

        /// <summary>Specifies when to release the handle.</summary>
        [System.Runtime.ConstrainedExecution.ReliabilityContract(
            System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
            System.Runtime.ConstrainedExecution.Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // specifies how to release the handle.
            return Convert.ToBoolean(NativeMethods.WlanCloseHandle(this.handle, IntPtr.Zero));
        }
    }

    /// <summary>
    /// A Preconditions class to check some param value in methods.
    /// </summary>
    public static class Preconditions
    {
        /// <summary>
        /// Checks that expression is true. If false, will throw a ArgumentNullException.
        /// </summary>
        /// <param name="expressions">The expressions to check.</param>
        public static void ArgumentNullException(bool expressions)
        {
            if (!expressions)
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Checks that expression is true. If false, will throw a ArgumentException.
        /// </summary>
        /// <param name="expressions">The expressions to check.</param>
        public static void ArgumentException(bool expressions)
        {
            if (!expressions)
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Checks that expression is true. If false, will throw a Exception.
        /// </summary>
        /// <param name="expressions">The expressions to check.</param>
        /// <param name="desc">The description of expression.</param>
        public static void Check(bool expressions, string desc = "exception")
        {
            if (!expressions)
            {
                throw new Exception(desc);
            }
        }

        /// <summary>
        /// Checks that expression is true. If false, will throw T.
        /// </summary>
        /// <typeparam name="T">Type of exception .</typeparam>
        /// <param name="expressions">The expressions to check.</param>
        /// <param name="desc">The description of expression.</param>
        public static void Check<T>(bool expressions, string desc = "exception") where T : Exception, new()
        {
            if (!expressions)
            {
                throw new T();
            }
        }
    }
}
