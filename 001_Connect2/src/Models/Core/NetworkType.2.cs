namespace Connect2.Models.Core
{
    /// <summary>
    /// Values start at one, so a zero value names no network type.
    /// </summary>
    public enum NetworkType
    {
        Ethernet = 1,
        Wireless = 2,
        Hotspot = 3,
        VPN = 4,
    }
}
