using System.Text;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Description of GeneralPacket.
    /// </summary>
    internal class GeneralPacket : PacketBase
    {
        /// <summary>
        /// Builds an outgoing packet whose body is the message serialized to JSON and encoded as
        /// UTF-8.
        /// </summary>
        internal GeneralPacket(Message message)
            : base(PacketType.General, message.MsgType)
        {
            var s = Util.Convertor.ToJson(message);
            Body = Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Used when parsing. The header given here replaces the one built by base, so the
        /// HeartBeat type passed to base does not survive.
        /// </summary>
        internal GeneralPacket(PacketHeader header)
            : base(PacketType.HeartBeat, MessageType.Ignore)
        {
            Header = header;
        }

        internal byte[] Body { get; set; }

        internal override byte[] ToBytes()
        {
            Header.BodyLength = Body.Length;

            // The result is always PacketMaxLength long, and bytes after the body stay zero. Only
            // BodyLength marks where the body ends.
            var arrTotal = new byte[PacketMaxLength];
            int total = 0;

            AppendBytes(Header.ToBytes(), arrTotal, ref total);
            AppendBytes(Body, arrTotal, ref total);

            return arrTotal;
        }

        internal static GeneralPacket FromBytes(PacketHeader header, byte[] body)
        {
            return new GeneralPacket(header)
            {
                Body = body
            };
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
