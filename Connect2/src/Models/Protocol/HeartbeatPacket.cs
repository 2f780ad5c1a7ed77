/*
 * Header-only keep-alive packet: BodyLength is set to zero and only the header is copied into a
 * PacketMaxLength buffer, leaving the rest zero.
 */
namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Description of HeartbeatPacket.
    /// </summary>
    internal class HeartbeatPacket : PacketBase
    {
        internal HeartbeatPacket() : base(PacketType.HeartBeat, MessageType.Ignore)
        {
        }

        internal override byte[] ToBytes()
        {
            Header.BodyLength = 0;
            var arrTotal = new byte[PacketMaxLength];
            int total = 0;

            AppendBytes(Header.ToBytes(), arrTotal, ref total);
            return arrTotal;
        }
    }
}
