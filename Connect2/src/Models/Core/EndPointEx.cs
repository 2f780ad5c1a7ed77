/*
 * Describes one network interface or remote address as an IP endpoint plus adapter details such as
 * mask, gateway and hardware address.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using Connect2.Models.Network;

namespace Connect2.Models.Core
{
    public class EndPointEx
    {
        /// <summary>
        /// Port applied when only an IP string is given.
        /// </summary>
        private const int DefaultPort = 55255;

        public EndPointEx()
        {
        }

        public EndPointEx(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                throw new ArgumentNullException("ip");
            // IPAddress.Parse throws FormatException for text that is not a valid address.
            var address = IPAddress.Parse(ip);
            IpEndPoint = new IPEndPoint(address, DefaultPort);
        }

        public EndPointEx(IPEndPoint endpoint)
        {
            if (endpoint == null)
                throw new ArgumentNullException("endpoint");
            IpEndPoint = endpoint;
        }

        public bool IsWorking { get; set; }
        public NetworkType Type { get; set; }
        public string Name { get; set; }
        public IPEndPoint IpEndPoint { get; set; }
        public IPAddress Mask { get; set; }
        public IPAddress Gateway { get; set; }
        public PhysicalAddress PhysicalAddress { get; set; }
        public string DnsSuffix { get; set; }

        /// <summary>
        /// DebuggerStepThrough makes the debugger step over this method.
        /// </summary>
        [DebuggerStepThrough]
        public override string ToString()
        {
            // Formats as type number, address and gateway separated by colons; a null Gateway
            // prints as empty, and IpEndPoint must be set.
            return string.Format("{0}:{1}:{2}", (int)Type, IpEndPoint.Address, Gateway);
        }
    }
}
