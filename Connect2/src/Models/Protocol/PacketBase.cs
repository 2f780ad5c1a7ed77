using System;

namespace Connect2.Models.Protocol
{
    /// <summary>
    ///     message packet with header
    /// </summary>
    internal abstract class PacketBase
    {
        internal const int PacketMaxLength = 8 * 1024;
        /// <summary>
        /// The body limit leaves 8 bytes of the 8192-byte packet outside the body, so 8192 - 8 =
        /// 8184.
        /// </summary>
        internal const int PacketBodyLength = 8 * 1024 - 8;

        protected PacketBase()
        {
        }

        protected PacketBase(PacketHeader header)
        {
            Header = header;
        }

        /// <summary>
        /// Header is built with a body length of 0.
        /// </summary>
        protected PacketBase(PacketType type, MessageType msgtype) : this(type, msgtype, 0)
        {
        }

        protected PacketBase(PacketType type, MessageType msgtype, int bodyLength)
        {
            // Every header built here gets version 1.
            Header = new PacketHeader
            {
                Version = 1,
                PacketType = type,
                BodyLength = bodyLength,
                MsgType = msgtype
            };
        }

        public PacketHeader Header { get; protected set; }

        /// <summary>
        ///     message packet to bytes
        /// </summary>
        /// <returns></returns>
        internal abstract byte[] ToBytes();

        /// <summary>
        ///     copy source bytes to destination bytes in a range
        /// </summary>
        /// <param name="source">source byte array</param>
        /// <param name="destination">destination byte array</param>
        /// <param name="indexInDestination">destination start index</param>
        internal static void AppendBytes(byte[] source, byte[] destination, ref int indexInDestination)
        {
            // Throws if destination lacks room for all of source from the index. The index then
            // stays unchanged.
            Array.Copy(source, 0, destination, indexInDestination, source.Length);
            // Advancing by the copied length lets calls chain, e.g. index 4 plus 10 bytes gives
            // 14.
            indexInDestination += source.Length;
        }
    }
}
