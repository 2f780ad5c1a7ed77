namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Sent as one byte, so values must stay within 0 to 255.
    /// </summary>
    internal enum PacketType : byte
    {
        HeartBeat = 0,
        General = 1,
        Data = 2,
    }
}
