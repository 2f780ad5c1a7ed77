namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the network type.
    /// </summary>
    public enum NetworkType
    {
        /// <summary>
        /// Unknown is zero, the default. The rest follow implicitly, so VPN is 4.
        /// </summary>
        Unknown = 0,
        Ethernet,
        Wireless,
        Hotspot,
        VPN
    }
}
