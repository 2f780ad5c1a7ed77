/*
 * Fixed 8-byte packet header. Byte 0 is magic 0x2B, byte 1 version, byte 2 packet type, byte 3
 * message type, and bytes 4–7 the body length as an Int32 in BitConverter's machine byte order.
 * Parse and ToBytes mirror each other.
 */
using System;
using System.Text;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Header for packet
    /// </summary>
    internal class PacketHeader
    {
        internal const int Length = 8;

        internal const byte Magic = 0x2B;

        internal byte Version { get; set; }

        internal PacketType PacketType { get; set; }

        internal MessageType MsgType { get; set; }

        internal int BodyLength { get; set; }

        internal static PacketHeader Parse(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // Longer input is accepted, and only the first 8 bytes are read.
            if (bytes.Length < Length)
            {
                throw new ArgumentException(string.Format("The length of input should be {0}", Length));
            }

            if (bytes[0] != Magic)
            {
                throw new ArgumentException("Invalid magic packet");
            }
            
            // The enum casts do no range check, so an unknown byte becomes an undefined enum value
            // rather than an error.
            return new PacketHeader
                {
                    Version = bytes[1],
                    PacketType = (PacketType)bytes[2],
                    MsgType = (MessageType)bytes[3],
                    BodyLength = BitConverter.ToInt32(bytes, 4)
                };
        }

        internal byte[] ToBytes()
        {
            var bytes = new byte[Length];
            bytes[0] = Magic;
            bytes[1] = Version;
            bytes[2] = (byte)PacketType;
            bytes[3] = (byte)MsgType;
            // BodyLength 300 (0x012C) on a little-endian machine fills bytes 4–7 with 2C 01 00 00.
            Array.Copy(BitConverter.GetBytes(BodyLength), 0, bytes, 4, 4);
            return bytes;
        }
    }
}
