/*
 * Binary packet carrying a thumbnail reply for one media item. ToBytes writes, into a
 * PacketBodyLength buffer, the length-prefixed UTF-16 context ID and media ID, one byte for
 * Response, an Int32 thumbnail length and the thumbnail bytes. FromBytes reads that layout back
 * into a new message.
 */
using System;
using System.Text;
using Connect2.Foundation.Util;
using Newtonsoft.Json;
using static Connect2.Models.Protocol.PacketBase;

namespace Connect2.Models.Protocol
{
    public class ThumbnailMessage : DataMessage
    {
        public ThumbnailMessage(string contextId, string mediaId, PullResponse response, byte[] thumbnail) : base(MessageType.Thumbnail)
        {
            ID = contextId;
            MediaId = mediaId;
            // Response passes through Conditions.CheckEnum before it is stored.
            Response = Conditions.CheckEnum(response);
            Thumbnail = thumbnail;
        }

        public string MediaId { get; }

        public PullResponse Response { get; }

        public byte[] Thumbnail { get; }

        public override byte [] ToBytes()
        {
            byte[] result = new byte[PacketBodyLength];
            int position = 0;

            var idbytes = Encoding.Unicode.GetBytes(ID);
            AppendBytes(BitConverter.GetBytes(idbytes.Length), result, ref position);
            AppendBytes(idbytes, result, ref position);

            var mediaIdBytes = Encoding.Unicode.GetBytes(MediaId);
            AppendBytes(BitConverter.GetBytes(mediaIdBytes.Length), result, ref position);
            AppendBytes(mediaIdBytes, result, ref position);
            // Written as one byte, so only enum values 0 to 255 come back unchanged through
            // FromBytes.
            AppendBytes(new[] { (byte)Response }, result, ref position);

            AppendBytes(BitConverter.GetBytes(Thumbnail.Length), result, ref position);
            AppendBytes(Thumbnail, result, ref position);
            
            return result;
        }

        public static ThumbnailMessage FromBytes(byte [] arrByte)
        {
            var position = 0;
            var stringLength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            var id = Encoding.Unicode.GetString(arrByte, position, stringLength);
            position += stringLength;

            stringLength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            var mediaId = Encoding.Unicode.GetString(arrByte, position, stringLength);
            position += stringLength;

            // Cast back to PullResponse and passed to the constructor, which runs
            // Conditions.CheckEnum on it.
            var response = arrByte[position];
            position++;
            
            var datalength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            
            // Only the thumbnail block is bounds-checked; 50 bytes with position 40 and length 12
            // throw, since 10 remain.
            CheckLength(arrByte, position, datalength);
            var arrDataBuffer = new byte[datalength];
            Array.Copy(arrByte, position, arrDataBuffer, 0, datalength);
            
            return new ThumbnailMessage(id, mediaId, (PullResponse)response, arrDataBuffer);
        }

        /// <summary>
        /// Subtracting from arrByte.Length keeps the comparison free of int overflow.
        /// </summary>
        private static void CheckLength(byte[] arrByte, int position, int length)
        {
            if (length < 0 || position > arrByte.Length || length > arrByte.Length - position)
            {
                throw new ArgumentOutOfRangeException(nameof(arrByte));
            }
        }
    }
}
