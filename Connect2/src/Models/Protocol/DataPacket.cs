/*
 * Packet that carries a binary file chunk or thumbnail after the 8-byte header. ToBytes writes
 * header then body into one buffer. FromBytes picks the body parser from the header's message
 * type.
 */
namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Description of DataPacket.
    /// </summary>
    internal class DataPacket : PacketBase
    {
        internal DataPacket(FileDataMessage message)
            : base(PacketType.Data, message.MsgType)
        {
            Body = message;
        }

        internal DataPacket()
            : base(PacketType.Data, MessageType.FileData)
        {
        }

        internal DataMessage Body { get; set; }

        internal override byte[] ToBytes()
        {
            // The length comes from PacketBase's PacketBodyLength, not from the size of the bytes
            // Body returns.
            Header.BodyLength = PacketBodyLength;

            // The buffer is always PacketMaxLength long, and bytes past the body stay zero.
            var arrTotal = new byte[PacketMaxLength];
            int total = 0;

            AppendBytes(Header.ToBytes(), arrTotal, ref total);
            AppendBytes(Body.ToBytes(), arrTotal, ref total);

            return arrTotal;
        }

        internal static DataPacket FromBytes(PacketHeader header, byte[] arrByte)
        {
            var packet = new DataPacket();

            if (header.MsgType == MessageType.FileData)
            {
                packet.Body = FileDataMessage.FromBytes(arrByte);
            }
            else if (header.MsgType == MessageType.Thumbnail)
            {
                packet.Body = ThumbnailMessage.FromBytes(arrByte);
            }
            else
            {
                // Any message type other than FileData or Thumbnail is rejected.
                throw new System.ArgumentException();
            }

            return packet;
        }
    }
}
