using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace Connect2.Models.Core
{
    public class EndPointEx
    {
        public EndPointEx()
        {
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException on text that is not an address; the port is fixed
        /// at 55255.
        /// </summary>
        public EndPointEx(string ip)
        {
            if (String.IsNullOrEmpty(ip))
            {
                throw new ArgumentNullException("ip");
            }

            var address = IPAddress.Parse(ip);

            this.IpEndPoint = new IPEndPoint(address, 55255);
        }

        public EndPointEx(IPEndPoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            this.IpEndPoint = endpoint;
        }

        public bool IsWorking{get;set;}

        public NetworkType Type{get;set;}

        public string Name{ get; set; }

        public IPEndPoint IpEndPoint{ get; set; }

        public IPAddress Mask{ get; set; }

        public IPAddress Gateway{ get; set; }

        public PhysicalAddress PhysicalAddress{ get; set; }

        public string DnsSuffix { get; set; }

        [DebuggerStepThrough]
        override public string ToString()
        {
            return string.Format("{0}:{1}:{2}", (int)this.Type, this.IpEndPoint.Address, this.Gateway);          
        }
    }
}
